using System.IO.Ports;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Discovery;

namespace Dalsavik.Connector.Discovery;

/// <summary>Lists the serial ports of this machine (one device per port).</summary>
public sealed class SerialDiscoveryProbe : IDiscoveryProbe, IDiscoveryProbeMetadata
{
    private readonly ILogger<SerialDiscoveryProbe> _log;

    public SerialDiscoveryProbe(ILogger<SerialDiscoveryProbe> log) => _log = log;

    public string Protocol => "serial";
    public string DisplayName => "Serial ports";
    public string Icon => "🔌";
    public string BadgeColor => "bg-gray-100 text-gray-700";
    public IReadOnlyList<DiscoveryOptionDescriptor> SupportedOptions => Array.Empty<DiscoveryOptionDescriptor>();

    public Task ProbeAsync(DiscoveryOptions options, Action<DiscoveredDevice> onFound, CancellationToken ct)
    {
        string[] ports;
        try
        {
            // Listing can throw where serial ports are unsupported or not accessible. That ends
            // this probe with no devices instead of failing discovery.
            ports = SerialPort.GetPortNames();
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or IOException or UnauthorizedAccessException)
        {
            _log.LogInformation("[SerialProbe] Serial ports cannot be listed: {Msg}", ex.Message);
            return Task.CompletedTask;
        }

        // Duplicates are dropped and the ordinal sort keeps the output order stable.
        foreach (var port in ports.Distinct().OrderBy(p => p, StringComparer.Ordinal))
        {
            ct.ThrowIfCancellationRequested();
            // FriendlyName keeps only the last path part, so "/dev/ttyUSB0" shows as "ttyUSB0" and
            // "COM3" is unchanged.
            onFound(new DiscoveredDevice
            {
                DiscoveryKey = $"serial:{port}",
                Protocol = "serial",
                Address = port,
                FriendlyName = Path.GetFileName(port),
                SuggestedConnectorId = "serialBus",
                Metadata = new Dictionary<string, string> { ["port"] = port },
            });
        }

        _log.LogInformation("[SerialProbe] Found {Count} serial port(s).", ports.Length);
        return Task.CompletedTask;
    }
}
