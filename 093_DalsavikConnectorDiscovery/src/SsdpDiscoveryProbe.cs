using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Discovery;

namespace Dalsavik.Connector.Discovery;

/// <summary>
/// UPnP SSDP search: one M-SEARCH (ssdp:all) to 239.255.255.250:1900 (ssdp.address/ssdp.port),
/// unicast replies collected for ssdp.listenSeconds, one device per USN.
/// </summary>
public sealed class SsdpDiscoveryProbe : IDiscoveryProbe, IDiscoveryProbeMetadata
{
    private readonly ILogger<SsdpDiscoveryProbe> _log;

    public SsdpDiscoveryProbe(ILogger<SsdpDiscoveryProbe> log) => _log = log;

    public string Protocol => "ssdp";
    public string DisplayName => "UPnP / SSDP";
    public string Icon => "📺";
    public string BadgeColor => "bg-indigo-100 text-indigo-700";

    public IReadOnlyList<DiscoveryOptionDescriptor> SupportedOptions => new[]
    {
        new DiscoveryOptionDescriptor { Key = "ssdp.searchTarget", Label = "Search target (ST)", Type = "text", Default = "ssdp:all" },
        new DiscoveryOptionDescriptor { Key = "ssdp.listenSeconds", Label = "Listen duration (seconds)", Type = "number", Default = "3" },
    };

    public async Task ProbeAsync(DiscoveryOptions options, Action<DiscoveredDevice> onFound, CancellationToken ct)
    {
        var extras = options.ExtraOptions;
        var target = new IPEndPoint(
            IPAddress.TryParse(extras.GetValueOrDefault("ssdp.address"), out var a) ? a : IPAddress.Parse("239.255.255.250"),
            int.TryParse(extras.GetValueOrDefault("ssdp.port"), out var p) ? p : 1900);
        var st = extras.GetValueOrDefault("ssdp.searchTarget") ?? "ssdp:all";
        int seconds = int.TryParse(extras.GetValueOrDefault("ssdp.listenSeconds"), out var s) ? s : 3;

        // Bound to an ephemeral port so the unicast replies come back to this socket.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        // The HOST header always names the standard group, even when the target is overridden. MX
        // is clamped to 1..5, so listenSeconds 10 sends MX 5.
        var search = Encoding.ASCII.GetBytes(
            $"M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: {Math.Clamp(seconds, 1, 5)}\r\nST: {st}\r\n\r\n");
        await udp.SendAsync(search, target, ct).ConfigureAwait(false);

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var listen = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The listen window is clamped to 1..TimeoutSeconds (at least 1), independent of MX.
        listen.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(seconds, 1, Math.Max(options.TimeoutSeconds, 1))));
        while (!listen.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try
            {
                r = await udp.ReceiveAsync(listen.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // The listen window ended. Caller cancellation is not caught here and propagates.
                break;
            }
            catch (SocketException)
            {
                // A socket error skips to the next datagram instead of ending the search.
                continue;
            }

            var headers = ParseHeaders(Encoding.UTF8.GetString(r.Buffer));
            if (headers is null)
                continue;
            // Without a USN the key is sender address plus ST, so one device answering for several
            // STs appears once per ST.
            var usn = headers.GetValueOrDefault("USN") ?? $"{r.RemoteEndPoint.Address}|{headers.GetValueOrDefault("ST")}";
            // Repeated replies from the same responder are dropped; the match ignores case.
            if (!seen.Add(usn))
                continue;

            var location = headers.GetValueOrDefault("LOCATION");
            // The address is host:port from LOCATION when it is an absolute URI, otherwise the
            // sender IP.
            var address = Uri.TryCreate(location, UriKind.Absolute, out var uri) ? uri.Authority : r.RemoteEndPoint.Address.ToString();
            onFound(new DiscoveredDevice
            {
                DiscoveryKey = $"ssdp:{usn}",
                Protocol = "ssdp",
                Address = address,
                FriendlyName = headers.GetValueOrDefault("SERVER") ?? headers.GetValueOrDefault("ST"),
                SuggestedConnectorId = "http",
                Metadata = headers,
            });
        }

        _log.LogInformation("[SsdpProbe] Found {Count} SSDP responder(s).", seen.Count);
    }

    /// <summary>Headers of an "HTTP/1.1 200 OK" search reply or a NOTIFY; null for anything else (e.g. M-SEARCH echoes).</summary>
    private static Dictionary<string, string>? ParseHeaders(string text)
    {
        var lines = text.Split("\r\n");
        // The status line must be a 200 reply or a NOTIFY. Our own M-SEARCH seen on the socket is
        // rejected here.
        if (lines.Length == 0 || !(lines[0].StartsWith("HTTP/1.1 200", StringComparison.OrdinalIgnoreCase) || lines[0].StartsWith("NOTIFY", StringComparison.OrdinalIgnoreCase)))
            return null;

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            // Lines with no header name are skipped. The value is split at the first colon, so a
            // LOCATION URL keeps its own colons. A repeated header name keeps the last value.
            if (colon > 0)
                headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }

        return headers;
    }
}
