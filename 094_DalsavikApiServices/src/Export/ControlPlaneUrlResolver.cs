using System.Net.NetworkInformation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dalsavik.Api.Services.Export;

/// <summary>
/// Resolves the control plane URL for standalone connector exports (TLS pairing, manifest).
/// </summary>
public static class ControlPlaneUrlResolver
{
    private static readonly ILogger _log = NullLogger.Instance;
    /// <summary>
    /// Replaces loopback control plane URLs with the dev machine's LAN address so remote connectors can reach it.
    /// </summary>
    public static string Resolve(IConfiguration config)
    {
        var explicitUrl = config["Runtime:ControlPlaneUrl"]?.Trim();
        // A whitespace-only value counts as unset here, the same test IsExplicitlyConfigured
        // applies, so the two methods always agree.
        if (!string.IsNullOrWhiteSpace(explicitUrl))
            return explicitUrl.TrimEnd('/');

        var port = ResolveApiPort(config);
        var host = GetLanIpAddress();
        return $"http://{host}:{port}";
    }

    /// <summary>True when an operator set <c>Runtime:ControlPlaneUrl</c> explicitly.</summary>
    public static bool IsExplicitlyConfigured(IConfiguration config) =>
        !string.IsNullOrWhiteSpace(config["Runtime:ControlPlaneUrl"]);

    private static int ResolveApiPort(IConfiguration config)
    {
        // Urls takes precedence over ASPNETCORE_URLS. Entries are semicolon-separated, and the
        // first entry that parses with a port wins.
        var urls = config["Urls"] ?? config["ASPNETCORE_URLS"] ?? "http://localhost:5010";
        foreach (var part in urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var candidate = part.Replace("://*", "://localhost").Replace("://+", "://localhost");
            if (Uri.TryCreate(candidate, UriKind.Absolute, out var uri) && uri.Port > 0)
                return uri.Port;
        }

        // This is reached when every entry fails to parse.
        return 5010;
    }

    public static string GetLanIpAddress()
    {
        try
        {
            var candidates = new List<(int Priority, string Address)>();

            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Adapters that are not up, and loopback adapters, never supply a candidate.
                if (nic.OperationalStatus != OperationalStatus.Up ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;

                var desc = nic.Description.ToLowerInvariant();
                var name = nic.Name.ToLowerInvariant();
                // Plain substring tests on lowercased text, so any description that merely
                // contains "tap" or "tun" also counts as virtual.
                var isVirtual = desc.Contains("virtual") || desc.Contains("hyper-v") ||
                                desc.Contains("docker") || desc.Contains("wsl") ||
                                desc.Contains("vpn") || desc.Contains("tap") ||
                                desc.Contains("tun") || name.Contains("vethernet");

                // The lowest number wins: physical Ethernet 1, Wi-Fi 2, virtual Ethernet 3, other
                // physical 4, other virtual 5. Wi-Fi ignores the virtual flag.
                var priority = nic.NetworkInterfaceType switch
                {
                    NetworkInterfaceType.Ethernet => isVirtual ? 3 : 1,
                    NetworkInterfaceType.Wireless80211 => 2,
                    _ => isVirtual ? 5 : 4
                };

                foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                {
                    // Only IPv4 addresses are kept, so an adapter with only IPv6 addresses
                    // contributes nothing.
                    if (addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        candidates.Add((priority, addr.Address.ToString()));
                }
            }

            if (candidates.Count > 0)
                return candidates.OrderBy(c => c.Priority).First().Address;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "[ControlPlaneUrlResolver] LAN IP resolution failed — using 127.0.0.1.");
        }

        return "127.0.0.1";
    }
}
