/*
 * Declares the contracts for device discovery. They cover capability id strings, probe metadata
 * for display, an engine that starts, stops and looks up sessions by id, and probes that report
 * each found device through a callback.
 */
using System.Buffers.Binary;

namespace Dalsavik.Core.Discovery;

/// <summary>
/// Well-known device capability identifiers.
/// </summary>
public static class DeviceCapabilityIds
{
    public const string SwitchOn = "switch_on";
    public const string SwitchOff = "switch_off";
    public const string Toggle = "toggle";
    public const string SetBrightness = "set_brightness";
    public const string SetColorTemp = "set_color_temp";
    public const string SetColor = "set_color";
    public const string ReadSensor = "read_sensor";
    public const string TelemetryStream = "telemetry_stream";
    public const string MotionDetect = "motion_detect";
    public const string EnergyMonitor = "energy_monitor";
    public const string OpenClose = "open_close";
    public const string Print = "print";
    public const string ReadPrinterStatus = "read_printer_status";
}

public interface IDiscoveryProbeMetadata
{
    string DisplayName { get; }
    string Icon { get; }
    string BadgeColor { get; }
    IReadOnlyList<DiscoveryOptionDescriptor> SupportedOptions { get; }
}

public interface IDiscoveryEngine
{
    Task<DiscoverySession> StartAsync(DiscoveryOptions options, CancellationToken ct = default);
    Task StopAsync(string sessionId);
    DiscoverySession? GetSession(string sessionId);
}

public interface IDiscoveryProbe
{
    string Protocol { get; }
    /// <summary>
    /// A probe pushes results through onFound as it finds them rather than returning a list, so the
    /// callback can run many times before the task completes.
    /// </summary>
    Task ProbeAsync(DiscoveryOptions options, Action<DiscoveredDevice> onFound, CancellationToken ct);
}

/// <summary>
/// Cancelled is an alias of Stopped, so a cancelled session cannot be told apart from a stopped
/// one.
/// </summary>
public enum DiscoverySessionState { Running, Completed, Stopped, Failed, Cancelled = Stopped }
