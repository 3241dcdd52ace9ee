/*
 * Chooses the TCP port for the local dashboard. GetPreferredPort picks a starting port from
 * configuration, the ASPNETCORE_URLS variable or the bundle. ResolveAvailablePort then walks the
 * deduplicated list from BuildCandidates, test-binding each port with IsPortAvailable until one
 * succeeds.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dalsavik.Runtime;

/// <summary>
/// Resolves a free TCP port for the local admin dashboard when the preferred port is occupied.
/// </summary>
public static class RuntimeDashboardPortResolver
{
    private static readonly ILogger _log = NullLogger.Instance;

    private const int MinUserPort = 1024;
    private const int MaxPort     = 65535;

    /// <summary>Candidates to try, preferred first then nearby ports then a fixed fallback range.</summary>
    public static IEnumerable<int> BuildCandidates(int preferredPort)
    {
        // Removes repeats that occur when the nearby range reaches the fallback band; for example,
        // preferred 19080 yields 19090 once as an offset and again as a fallback.
        HashSet<int> seen = [];

        foreach (int port in EnumerateRawCandidates(preferredPort))
        {
            if (seen.Add(port))
                yield return port;
        }
    }

    private static IEnumerable<int> EnumerateRawCandidates(int preferredPort)
    {
        // A preferred port outside 1024–65535 is skipped, though its neighbours inside that range
        // and the fallback band are still tried.
        if (preferredPort >= MinUserPort && preferredPort <= MaxPort)
            yield return preferredPort;

        // Nearby ports first (9090 → 9091, 9092, …)
        for (int offset = 1; offset <= 30; offset++)
        {
            int nearby = preferredPort + offset;
            if (nearby >= MinUserPort && nearby <= MaxPort)
                yield return nearby;
        }

        // Fixed Dalsavik fallback band
        foreach (int port in new[] { 19090, 29090, 39090, 49100, 49101, 49102 })
            yield return port;
    }

    /// <summary>Preferred port from configuration → environment → manifest.</summary>
    public static int GetPreferredPort(IConfiguration configuration, RuntimeBundleManifest bundle)
    {
        int? configured = configuration.GetValue<int?>("Runtime:DashboardPort");
        // A configured value is returned without a range check, so one above 65535 is later
        // skipped as a candidate.
        if (configured is > 0)
            return configured.Value;

        int? fromUrls = TryParsePortFromUrls(Environment.GetEnvironmentVariable("ASPNETCORE_URLS"));
        if (fromUrls is > 0)
            return fromUrls.Value;

        if (bundle.DashboardPort > 0)
            return bundle.DashboardPort;

        // PrimaryWorkflow throws when the bundle has no workflows; 9090 is used only when both
        // port settings are zero or negative.
        return bundle.PrimaryWorkflow.DashboardPort > 0 ? bundle.PrimaryWorkflow.DashboardPort : 9090;
    }

    /// <summary>
    /// Returns the first bindable port starting from <paramref name="preferredPort"/>.
    /// </summary>
    public static (int Port, IReadOnlyList<int> Candidates) ResolveAvailablePort(int preferredPort)
    {
        List<int> tried = [];

        foreach (int candidate in BuildCandidates(preferredPort))
        {
            // The winning port is added before returning, so Candidates ends with the chosen port.
            tried.Add(candidate);
            if (IsPortAvailable(candidate))
                return (candidate, tried);
        }

        throw new InvalidOperationException(
            $"No available dashboard port found starting from {preferredPort}. " +
            $"Tried: {string.Join(", ", tried)}. " +
            "Free a port in that range or set Runtime:DashboardPort in appsettings.json.");
    }

    public static bool IsPortAvailable(int port)
    {
        try
        {
            // On Windows test IPv4 loopback; elsewhere test any address.
            IPAddress bindAddress = OperatingSystem.IsWindows()
                ? IPAddress.Loopback
                : IPAddress.Any;

            using Socket socket = new(bindAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            // The socket is disposed on leaving the method, which releases the port for the real
            // listener; any bind or socket error counts as unavailable.
            socket.Bind(new IPEndPoint(bindAddress, port));
            return true;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "[RuntimeDashboardPortResolver] Port {Port} is not available.", port);
            return false;
        }
    }

    private static int? TryParsePortFromUrls(string urls)
    {
        if (string.IsNullOrWhiteSpace(urls))
            return null;

        // ASPNETCORE_URLS=http://0.0.0.0:5000
        string[] parts = urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (string part in parts)
        {
            string candidate = part.Replace("://*", "://localhost").Replace("://+", "://localhost");
            if (!Uri.TryCreate(candidate, UriKind.Absolute, out Uri? uri))
                continue;
            // An entry without an explicit port reports the scheme default, 80 for http, while an
            // unknown scheme reports -1 and is skipped.
            if (uri.Port > 0)
                return uri.Port;
        }

        return null;
    }
}
