/*
 * Looks for CoAP servers by sending one fixed request datagram to each target host, and reports
 * the hosts that reply with an accepted response code within two seconds. ProbeAsync reads the
 * host and port from the extra options, expands a /24 into 254 addresses and starts all host
 * probes at once. Each probe owns its UdpClient and turns any failure into a debug log, so one bad
 * host does not fail the whole scan. The reply text after the first four bytes is kept, cut to 200
 * characters, as the resources metadata.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Dalsavik.Core.Discovery;

namespace Dalsavik.Connector.Discovery;

/// <summary>Sends CoAP <c>.well-known/core</c> UDP probes to find CoAP servers.</summary>
public sealed class CoapDiscoveryProbe : IDiscoveryProbe, IDiscoveryProbeMetadata
{
    private static readonly ILogger _log = NullLogger.Instance;
    private static readonly byte[] WellKnownCoreRequest =
    {
        0x40, 0x01, 0x00, 0x01, 0xBB, 0x2E, 0x77, 0x65, 0x6C, 0x6C, 0x2D, 0x6B, 0x6E, 0x6F, 0x77, 0x6E,
        0x04, 0x63, 0x6F, 0x72, 0x65,
    };

    public string Protocol => "coap";
    public string DisplayName => "CoAP";
    public string Icon => "📦";
    public string BadgeColor => "bg-lime-100 text-lime-700";

    public IReadOnlyList<DiscoveryOptionDescriptor> SupportedOptions => new[]
    {
        new DiscoveryOptionDescriptor { Key = "coap.host", Label = "Host / Subnet (CIDR /24 or single IP)", Type = "text", Placeholder = "192.168.1.0/24  or  192.168.1.100", Required = false },
        new DiscoveryOptionDescriptor { Key = "coap.port", Label = "CoAP port", Type = "number", Default = "5683" },
    };

    public async Task ProbeAsync(DiscoveryOptions options, Action<DiscoveredDevice> onFound, CancellationToken ct)
    {
        var host = options.ExtraOptions.GetValueOrDefault("coap.host");
        // A missing or non-numeric port falls back to 5683.
        var port = int.TryParse(options.ExtraOptions.GetValueOrDefault("coap.port"), out var p) ? p : 5683;

        // Unlike the port, the host has no default, so a blank host means nothing is probed.
        if (string.IsNullOrWhiteSpace(host)) return;

        var hosts = ExpandHosts(host);
        var tasks = hosts.Select(ip => ProbeHostAsync(ip, port, onFound, ct));
        await Task.WhenAll(tasks);
    }

    private static async Task ProbeHostAsync(string ip, int port, Action<DiscoveredDevice> onFound, CancellationToken ct)
    {
        try
        {
            using var udp = new System.Net.Sockets.UdpClient();
            udp.Client.ReceiveTimeout = 2000;
            var endpoint = new System.Net.IPEndPoint(System.Net.IPAddress.Parse(ip), port);

            await udp.SendAsync(WellKnownCoreRequest, WellKnownCoreRequest.Length, endpoint);
            var recvTask = udp.ReceiveAsync(ct).AsTask();
            var timeoutTask = Task.Delay(2000, ct);
            // Racing the receive against a delay sets the two-second limit; both share ct, so
            // cancellation also ends the wait without reporting.
            var completed = await Task.WhenAny(recvTask, timeoutTask);
            if (completed != recvTask) return;  // timeout

            var result = await recvTask;
            var data = result.Buffer;

            // Fewer than four bytes cannot hold the fixed CoAP header, so such replies are
            // ignored.
            if (data.Length < 4) return;
            // Response code 2.05 Content (0x45) or 0x40
            if (data[1] != 0x45 && data[1] != 0x40) return;

            // Everything after the four-byte header is decoded as UTF-8; a reply of exactly four
            // bytes leaves payload empty.
            var payloadStart = 4;
            var payload = string.Empty;
            if (payloadStart < data.Length)
                payload = System.Text.Encoding.UTF8.GetString(data, payloadStart, data.Length - payloadStart);

            var dev = new DiscoveredDevice
            {
                DiscoveryKey = $"coap:{ip}:{port}",
                Protocol = "coap",
                Address = $"{ip}:{port}",
                FriendlyName = $"CoAP device at {ip}",
                SuggestedConnectorId = "coap",
                Metadata = new Dictionary<string, string>
                {
                    ["resources"] = payload.Length > 200 ? payload[..200] + "…" : payload,
                },
            };
            onFound(dev);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "[coap.discovery] Host '{Ip}:{Port}' unreachable or non-CoAP — skipping.", ip, port);
        }
    }

    private static IEnumerable<string> ExpandHosts(string host)
    {
        if (host.EndsWith("/24"))
        {
            var prefix = host[..host.LastIndexOf('.')];
            return Enumerable.Range(1, 254).Select(i => $"{prefix}.{i}");
        }
        return new[] { host.Replace("/32", "") };
    }
}
