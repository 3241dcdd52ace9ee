using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace Dalsavik.Connector.Tuya
{
    /// <summary>
    /// Owns one <see cref="TuyaDeviceConnection"/> per device ID. Channel factories
    /// fetch-or-create here so all channels targeting the same physical device share one TCP connection.
    /// </summary>
    public sealed class TuyaConnectionManager : IAsyncDisposable, IDisposable
    {
        private readonly ILogger<TuyaConnectionManager> _log;
        private readonly ConcurrentDictionary<string, TuyaDeviceConnection> _connections = new();

        public TuyaConnectionManager(ILogger<TuyaConnectionManager> logger)
        {
            _log = logger;
        }

        /// <summary>Gets or creates a connection for the given device. If IP or key changed, replaces it.</summary>
        public TuyaDeviceConnection GetOrCreate(string deviceId, string ip, string localKey)
        {
            // The factory can run more than once under concurrent calls for a new device, and each
            // run starts a heartbeat loop; only the instance stored in the dictionary is returned
            // to callers.
            var conn = _connections.GetOrAdd(deviceId, _ => CreateConnection(deviceId, ip, localKey));

            // If the channel config changed (different IP or key), replace.
            if (conn.Ip != ip || conn.LocalKey != localKey)
            {
                // Disposal is not awaited, so the old socket may still be closing while the
                // replacement connects to the new address.
                _ = conn.DisposeAsync();
                conn = CreateConnection(deviceId, ip, localKey);
                // Plain assignment overwrites whatever another caller stored meanwhile, so the
                // last caller's settings win.
                _connections[deviceId] = conn;
            }

            return conn;
        }

        /// <summary>Sends a Control (command) to the device.</summary>
        public Task<TuyaResponse> SendCommandAsync(
            string ip, string deviceId, string localKey,
            Dictionary<string, object?> dps,
            int timeoutMs = 5000, CancellationToken ct = default)
        {
            var conn = GetOrCreate(deviceId, ip, localKey);
            return conn.SendCommandAsync(dps, timeoutMs, ct);
        }

        /// <summary>Sends a DP query (status request) to the device.</summary>
        public Task<TuyaResponse> QueryStatusAsync(
            string ip, string deviceId, string localKey,
            int timeoutMs = 5000, CancellationToken ct = default)
        {
            var conn = GetOrCreate(deviceId, ip, localKey);
            return conn.QueryStatusAsync(timeoutMs, ct);
        }

        public DateTime? GetLastHeartbeat(string deviceId)
        {
            // Returns null both for an unknown device and for a known device that has not yet
            // answered a heartbeat.
            return _connections.TryGetValue(deviceId, out var c) ? c.LastHeartbeatAt : null;
        }

        private TuyaDeviceConnection CreateConnection(string deviceId, string ip, string localKey)
        {
            var conn = new TuyaDeviceConnection(deviceId, ip, localKey, _log);
            conn.Start();
            return conn;
        }

        public async ValueTask DisposeAsync()
        {
            // Each connection is disposed in turn, and a failure in one does not stop the rest
            // from being disposed.
            foreach (var kvp in _connections)
            {
                try { await kvp.Value.DisposeAsync(); }
                catch (Exception ex)
                {
                    _log.LogDebug(ex, "[TuyaConnectionManager] Connection dispose failed for device '{DeviceId}' (best effort).", kvp.Key);
                }
            }
            _connections.Clear();
        }

        /// <summary>A container disposed synchronously (not only the host's async shutdown) can dispose the manager too.</summary>
        public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}
