/*
 * Lists the CAN IDs seen on one interface by listening passively through CanBusBridge, and reports
 * each one as a DiscoveredDevice through the onFound callback. ProbeAsync reads the interface
 * name, listen duration and simulation choice from the extra options. It builds a fresh
 * CanBusBridgeComponents, asks it for interfaces and then for devices on that interface. When
 * simulation is on, a background injector pushes synthetic frames into the simulated socket for
 * the same interface while device discovery runs. The injector is cancelled and awaited once
 * discovery returns or throws. Friendly and signal names come from a fixed map of three IDs.
 */
using System.Globalization;
using CanBusBridge.Core.Models;
using CanBusBridge.Core.Models.Workflow;
using CanBusBridge.Integration;
using CanBusBridge.Protocol.Frames;
using CanBusBridge.Transport.Abstractions;
using CanBusBridge.Transport.Simulation;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Discovery;

namespace Dalsavik.Connector.Discovery;

/// <summary>
/// Discovers CAN traffic through CanBusBridge's passive discovery APIs.
/// Does not send frames to the bus.
/// </summary>
public sealed class CanBusDiscoveryProbe : IDiscoveryProbe, IDiscoveryProbeMetadata
{
    private readonly ILogger<CanBusDiscoveryProbe> _log;

    public CanBusDiscoveryProbe(ILogger<CanBusDiscoveryProbe> log) => _log = log;

    public string            Protocol    => "canbus";
    public string            DisplayName => "CAN Bus";
    public string            Icon        => "🚌";
    public string            BadgeColor  => "bg-emerald-100 text-emerald-700";

    /// <summary>
    /// A new array is built on every read; the keys match those ProbeAsync reads from ExtraOptions,
    /// and the defaults mirror the fallbacks it applies in code.
    /// </summary>
    public IReadOnlyList<DiscoveryOptionDescriptor> SupportedOptions => new[]
    {
        new DiscoveryOptionDescriptor
        {
            Key = "canbus.interfaceName",
            Label = "CAN interface",
            Type = "text",
            Default = "vcan0",
            Placeholder = "vcan0, can0",
        },
        new DiscoveryOptionDescriptor
        {
            Key = "canbus.passiveListenSeconds",
            Label = "Passive listen duration (seconds)",
            Type = "number",
            Default = "5",
            Required = true,
        },
        new DiscoveryOptionDescriptor
        {
            Key = "canbus.forceSimulation",
            Label = "Force simulation (Windows/tests)",
            Type = "select",
            Default = "auto",
        },
    };

    public async Task ProbeAsync(
        DiscoveryOptions       options,
        Action<DiscoveredDevice> onFound,
        CancellationToken      ct)
    {
        var extras = options.ExtraOptions;
        // A missing, empty or blank value falls back to vcan0.
        var iface = extras.GetValueOrDefault("canbus.interfaceName")?.Trim();
        if (string.IsNullOrWhiteSpace(iface))
            iface = "vcan0";

        // An unparsable or missing value becomes 5 before clamping.
        var listenSeconds = ParseInt(extras.GetValueOrDefault("canbus.passiveListenSeconds"), 5);
        // The upper bound is the larger of the caller's timeout and 30, so a short timeout still
        // allows up to 30 seconds; for example 90 with TimeoutSeconds 60 clamps to 60, and 0 or a
        // negative value becomes 1.
        listenSeconds = Math.Clamp(listenSeconds, 1, Math.Max(options.TimeoutSeconds, 30));
        var useSimulation = ResolveForceSimulation(extras.GetValueOrDefault("canbus.forceSimulation"));

        _log.LogInformation(
            "[CanBusProbe] Starting on {Interface} for {Seconds}s (simulation={Simulation}).",
            iface, listenSeconds, useSimulation);

        // A new components instance per probe run, so no transport state carries over between
        // scans.
        var transportOptions = new CanBusTransportOptions { ForceSimulation = useSimulation };
        var components = new CanBusBridgeComponents(transportOptions);

        // The interface list is only logged by its count; the device pass below does not depend on
        // it.
        var interfaces = components.Discovery.DiscoverInterfaces(new CanBusDiscoveryRequest
        {
            InterfaceNames = new[] { iface },
            PassiveListenDuration = TimeSpan.FromSeconds(listenSeconds),
            IncludeVirtualInterfaces = true,
        });

        _log.LogInformation("[CanBusProbe] Found {Count} interface(s).", interfaces.Count);

        // Both stay null when simulation is off, so the finally block then skips the injector
        // entirely.
        CancellationTokenSource? injectorCts = null;
        Task? injectorTask = null;

        if (useSimulation)
        {
            // Linked to ct so the injector also stops if the caller cancels, while the finally
            // block can still stop it on its own once discovery ends.
            injectorCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            injectorTask = RunSimulatorInjectionAsync(iface, injectorCts.Token);

            // Brief delay so the first frames are visible before DiscoverDevicesAsync samples.
            await Task.Delay(TimeSpan.FromMilliseconds(400), ct).ConfigureAwait(false);
        }

        IReadOnlyList<CanBusDeviceDiscovered> devices;
        try
        {
            devices = await components.Discovery.DiscoverDevicesAsync(new CanBusDiscoveryRequest
            {
                InterfaceNames = new[] { iface },
                PassiveListenDuration = TimeSpan.FromSeconds(listenSeconds),
                IncludeVirtualInterfaces = true,
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            // Cancel, await, then dispose, in that order, so the injector sees its token before
            // the source is disposed; any exception from the stopped injector is swallowed so it
            // cannot replace the discovery result or its exception.
            injectorCts?.Cancel();
            if (injectorTask is not null)
            {
                try { await injectorTask.ConfigureAwait(false); }
                catch { /* injector stop */ }
            }
            injectorCts?.Dispose();
        }

        _log.LogInformation("[CanBusProbe] Observed {Count} CAN ID(s).", devices.Count);

        foreach (var device in devices)
        {
            // Checked per device so a cancellation during reporting stops further onFound calls.
            ct.ThrowIfCancellationRequested();
            onFound(BuildDiscoveredDevice(device));
        }
    }

    /// <summary>
    /// The discovery key joins interface and hex ID, so the same ID seen on two interfaces yields
    /// two devices; numbers and timestamps use the invariant culture, timestamps in round-trip O
    /// format.
    /// </summary>
    private static DiscoveredDevice BuildDiscoveredDevice(CanBusDeviceDiscovered device)
    {
        var friendly = ResolveFriendlyName(device.CanId, device.CanIdHex);
        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["interfaceName"] = device.InterfaceName,
            ["canId"] = device.CanId.ToString(CultureInfo.InvariantCulture),
            ["canIdHex"] = device.CanIdHex,
            ["isExtended"] = device.IsExtended.ToString(),
            ["messageCount"] = device.MessageCount.ToString(CultureInfo.InvariantCulture),
            ["lastDataHex"] = device.LastDataHex,
            ["firstSeen"] = device.FirstSeen.ToString("O", CultureInfo.InvariantCulture),
            ["lastSeen"] = device.LastSeen.ToString("O", CultureInfo.InvariantCulture),
            ["signal"] = ResolveSignalName(device.CanId),
        };

        return new DiscoveredDevice
        {
            DiscoveryKey = $"canbus:{device.InterfaceName}:{device.CanIdHex}",
            Protocol = "canbus",
            Address = device.CanIdHex,
            FriendlyName = friendly,
            Metadata = metadata,
            SuggestedConnectorId = "canBus",
        };
    }

    /// <summary>
    /// IDs 0x180, 0x200 and 0x300 are the ones the simulator injects; any other ID gets a generic
    /// name made of "CAN Node" and its canIdHex text.
    /// </summary>
    private static string ResolveFriendlyName(uint canId, string canIdHex) =>
        canId switch
        {
            0x180 => $"Engine RPM ({canIdHex})",
            0x200 => $"Vehicle Speed ({canIdHex})",
            0x300 => $"Door Status ({canIdHex})",
            _ => $"CAN Node {canIdHex}",
        };

    /// <summary>
    /// Unknown IDs map to an empty string, so the signal metadata key is present on every device.
    /// </summary>
    private static string ResolveSignalName(uint canId) =>
        canId switch
        {
            0x180 => "rpm",
            0x200 => "speed",
            0x300 => "doors",
            _ => string.Empty,
        };

    /// <summary>
    /// Blank or auto picks simulation on every platform except Linux; otherwise only true, 1 or yes
    /// in any case enable it, and any other text, such as false or on, disables it.
    /// </summary>
    private static bool ResolveForceSimulation(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw) || raw.Equals("auto", StringComparison.OrdinalIgnoreCase))
            return !OperatingSystem.IsLinux();

        return raw.Equals("true", StringComparison.OrdinalIgnoreCase)
            || raw.Equals("1", StringComparison.OrdinalIgnoreCase)
            || raw.Equals("yes", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// NumberStyles.Integer accepts surrounding whitespace and a sign; null, decimals such as 5.5
    /// or any other text yield the fallback.
    /// </summary>
    private static int ParseInt(string? raw, int fallback) =>
        int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : fallback;

    /// <summary>
    /// On each 50 ms tick rpm rises by 50, capped at 6000, and is sent as ID 0x180 with the two
    /// bytes from BitConverter, whose order follows the machine's endianness.
    /// </summary>
    private static async Task RunSimulatorInjectionAsync(string iface, CancellationToken ct)
    {
        ushort rpm = 800;
        byte speed = 0;
        byte doors = 0;

        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(50));
        // WaitForNextTickAsync throws on cancellation; the filter below swallows only that case,
        // so the task completes normally when stopped.
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                rpm = (ushort)Math.Min(6000, rpm + 50);
                var rpmFrame = CanFrameFormatter.Parse(
                    0x180,
                    Convert.ToHexString(BitConverter.GetBytes(rpm)),
                    isExtended: false);
                SimulatedCanSocketAdapter.InjectFrame(iface, rpmFrame);

                // Starting from 800 in steps of 50, every second tick lands on a multiple of 100
                // and speed rises by one up to 180; once rpm sits at 6000 this branch runs on
                // every tick.
                if (rpm % 100 == 0)
                {
                    speed = (byte)Math.Min(180, speed + 1);
                    var speedFrame = CanFrameFormatter.Parse(
                        0x200,
                        speed.ToString("X2", CultureInfo.InvariantCulture),
                        isExtended: false);
                    SimulatedCanSocketAdapter.InjectFrame(iface, speedFrame);
                }

                // Multiples of 500 first occur at 1000 and then every tenth tick, where doors
                // flips between 0 and 1; at 6000 it flips on every tick.
                if (rpm % 500 == 0)
                {
                    doors ^= 1;
                    var doorFrame = CanFrameFormatter.Parse(
                        0x300,
                        doors.ToString("X2", CultureInfo.InvariantCulture),
                        isExtended: false);
                    SimulatedCanSocketAdapter.InjectFrame(iface, doorFrame);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }
}
