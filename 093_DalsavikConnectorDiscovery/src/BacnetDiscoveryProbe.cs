/*
 * Discovers BACnet/IP devices by broadcasting a Who-Is through a BacnetClient and reporting each
 * distinct I-Am reply to a callback during a bounded listen window. ProbeAsync reads the listen
 * time and port from ExtraOptions, attaches the I-Am handler, sends Who-Is, waits, then disposes
 * the client. A concurrent key set shared with the handler suppresses repeated replies and
 * supplies the final device count.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Discovery;

namespace Dalsavik.Connector.Discovery;

/// <summary>
/// BACnet/IP discovery probe. Sends a Who-Is broadcast on UDP/47808 and collects
/// I-Am responses for the configured listen window.
/// </summary>
public sealed class BacnetDiscoveryProbe : IDiscoveryProbe, IDiscoveryProbeMetadata
{
    private readonly ILogger<BacnetDiscoveryProbe> _log;

    public BacnetDiscoveryProbe(ILogger<BacnetDiscoveryProbe> log) => _log = log;

    public string Protocol    => "bacnet";
    public string DisplayName => "BACnet/IP";
    public string Icon        => "🏢"; // 🏢
    public string BadgeColor  => "bg-sky-100 text-sky-700";

    public IReadOnlyList<DiscoveryOptionDescriptor> SupportedOptions =>
    [
        new()
        {
            Key     = "bacnet.listenSeconds",
            Label   = "Who-Is listen duration (seconds)",
            Type    = "number",
            Default = "5"
        },
        new()
        {
            Key     = "bacnet.port",
            Label   = "BACnet UDP port",
            Type    = "number",
            Default = "47808"
        }
    ];

    public async Task ProbeAsync(
        DiscoveryOptions options,
        Action<DiscoveredDevice> onFound,
        CancellationToken ct)
    {
        // The listen window is clamped between 2 and the job timeout, and the timeout itself is
        // capped at 30. A request of 5 with TimeoutSeconds 3 becomes 3, and with TimeoutSeconds 1
        // it becomes 2; unparseable text falls back to 5.
        var listenSeconds = Math.Clamp(
            ParseInt(options.ExtraOptions.GetValueOrDefault("bacnet.listenSeconds"), 5),
            2,
            Math.Max(2, Math.Min(options.TimeoutSeconds, 30)));

        var port = ParseInt(options.ExtraOptions.GetValueOrDefault("bacnet.port"), 47808);
        // The byte values are unused, so this acts as a set. Keys compare case-insensitively, and
        // TryAdd is atomic, so a device that answers twice is reported once.
        var seen = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        System.IO.BACnet.BacnetClient? client = null;

        try
        {
            var transport = new System.IO.BACnet.BacnetIpUdpProtocolTransport(port, false);
            client = new System.IO.BACnet.BacnetClient(transport, 1000, 3);
            client.Start();

            // The handler is attached before WhoIs is sent so that early replies are not lost.
            client.OnIam += (_, adr, deviceId, _, _, vendorId) =>
            {
                var ip = ExtractIp(adr);
                if (string.IsNullOrWhiteSpace(ip)) return;

                var key = $"{ip}:{deviceId}";
                if (!seen.TryAdd(key, 0)) return;

                onFound(new DiscoveredDevice
                {
                    DiscoveryKey       = $"bacnet:{ip}:{deviceId}",
                    Protocol           = "bacnet",
                    Address            = ip,
                    FriendlyName       = $"BACnet device {deviceId} @ {ip}",
                    SuggestedConnectorId = "bacnet",
                    Metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["ipAddress"]      = ip,
                        ["port"]           = port.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["deviceId"]       = deviceId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["bacnetDeviceId"] = deviceId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["vendorId"]       = vendorId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    }
                });
            };

            _log.LogInformation("[BacnetProbe] Sending Who-Is, listening {Seconds}s on UDP {Port}.", listenSeconds, port);
            client.WhoIs();

            // Cancellation skips the catch filter and propagates after finally disposes the
            // client, so the count log is skipped.
            await Task.Delay(TimeSpan.FromSeconds(listenSeconds), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Other failures, such as a transport error, are logged and swallowed, and the probe
            // still finishes and logs its count.
            _log.LogWarning(ex, "[BacnetProbe] BACnet Who-Is scan failed.");
        }
        finally
        {
            client?.Dispose();
        }

        _log.LogInformation("[BacnetProbe] Found {Count} BACnet device(s).", seen.Count);
    }

    private static string? ExtractIp(System.IO.BACnet.BacnetAddress adr)
    {
        var raw = adr?.ToString();
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var split = raw.IndexOf(':');
        return split > 0 ? raw[..split] : raw;
    }

    /// <summary>
    /// Null, empty or non-integer text yields the fallback.
    /// </summary>
    private static int ParseInt(string? raw, int fallback) =>
        int.TryParse(raw, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : fallback;
}
