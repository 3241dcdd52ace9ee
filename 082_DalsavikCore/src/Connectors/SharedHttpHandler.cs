using System.Net.Http;

namespace Dalsavik.Core.Connectors;

/// <summary>
/// Single shared HTTP handler for all capability executors.
/// Sharing a handler enables HTTP connection pooling, eliminating the SSL handshake
/// latency on every request. Do NOT dispose the HttpClients that use this handler.
/// </summary>
public static class SharedHttpHandler
{
    /// <summary>
    /// Shared for the process lifetime; disposing it would break every client built on it.
    /// </summary>
    public static readonly SocketsHttpHandler Instance = new()
    {
        // Each connection is re-established every 2 minutes so DNS changes are picked up
        PooledConnectionLifetime = TimeSpan.FromMinutes(2),
    };
}
