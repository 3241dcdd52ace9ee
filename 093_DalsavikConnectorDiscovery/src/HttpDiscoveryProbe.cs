/*
 * Finds HTTP servers by sending GET / to each host of options.HttpSubnet on options.HttpPort, and
 * reports every host that answers, whatever its status code. ProbeAsync shares one HttpClient with
 * a two-second timeout across all concurrent host probes, so the client must stay alive until
 * Task.WhenAll completes. Each probe logs and drops its own failures.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Dalsavik.Core.Discovery;

namespace Dalsavik.Connector.Discovery;

/// <summary>Sends HTTP GET / to every host in a CIDR /24 subnet and records reachable HTTP servers.</summary>
public sealed class HttpDiscoveryProbe : IDiscoveryProbe
{
    private static readonly ILogger _log = NullLogger.Instance;

    public string Protocol => "http";

    public async Task ProbeAsync(
        DiscoveryOptions options,
        Action<DiscoveredDevice> onFound,
        CancellationToken ct)
    {
        var subnet = options.HttpSubnet;
        if (string.IsNullOrWhiteSpace(subnet)) return;

        var hosts = DiscoverySubnetHelper.ExpandHosts(subnet);
        var port = options.HttpPort;

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        var tasks = hosts.Select(ip => ProbeHostAsync(http, ip, port, onFound, ct));
        await Task.WhenAll(tasks);
    }

    private static async Task ProbeHostAsync(HttpClient http, string ip, int port,
        Action<DiscoveredDevice> onFound, CancellationToken ct)
    {
        try
        {
            var url = $"http://{ip}:{port}/";
            // Any response counts, including 404 or 500, and its status code goes into metadata;
            // only failed connections or timeouts are skipped.
            var resp = await http.GetAsync(url, ct);
            // An absent Server header gives an empty string here, which leaves FriendlyName null
            // below.
            var serverHeader = resp.Headers.Server.ToString();

            onFound(new DiscoveredDevice
            {
                DiscoveryKey = $"http:{ip}:{port}",
                Protocol = "http",
                Address = $"{ip}:{port}",
                FriendlyName = string.IsNullOrWhiteSpace(serverHeader) ? null : serverHeader,
                SuggestedConnectorId = "http",
                Metadata = new Dictionary<string, string>
                {
                    ["statusCode"] = ((int)resp.StatusCode).ToString(),
                },
            });
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "[http.discovery] Host '{Ip}:{Port}' unreachable — skipping.", ip, port);
        }
    }
}
