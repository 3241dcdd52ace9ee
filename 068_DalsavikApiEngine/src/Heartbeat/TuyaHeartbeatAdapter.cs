using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Dalsavik.Connector.Tuya;
using Dalsavik.Core.Engine;

namespace Dalsavik.Api.Engine.Heartbeat
{
    /// <summary>
    /// Reads last-heartbeat info from the Tuya connection singleton and reflects it in the Dalsavik heartbeat registry.
    ///
    /// The Dalsavik device's heartbeat YAML block must carry the Tuya-specific params:
    ///   heartbeat:
    ///     protocol:         Tuya
    ///     intervalSeconds:  120
    ///     tuya:
    ///       deviceId:  "&lt;device-id&gt;"
    ///       deviceIp:  "203.0.113.21"
    ///       localKey:  "&lt;16-char-local-key&gt;"
    ///
    /// The Tuya connection is opened eagerly on startup so the first heartbeat fires as early as possible.
    /// </summary>
    public sealed class TuyaHeartbeatAdapter : HeartbeatAdapterBase
    {
        private readonly TuyaConnectionManager _manager;
        private readonly string _tuyaDeviceId;
        private readonly string _tuyaIp;
        private readonly string _tuyaLocalKey;
        private readonly int _intervalSeconds;
        private readonly ILogger<TuyaHeartbeatAdapter> _log;

        public override string DeviceInstanceId { get; }
        public override string ProtocolType => "Tuya";
        public override int ExpectedIntervalSeconds => _intervalSeconds;

        public TuyaHeartbeatAdapter(
            string deviceInstanceId,
            Dictionary<string, object> config,
            TuyaConnectionManager connectionManager,
            ILogger<TuyaHeartbeatAdapter>? logger = null)
        {
            DeviceInstanceId = deviceInstanceId;
            _manager = connectionManager;
            _log = logger ?? NullLogger<TuyaHeartbeatAdapter>.Instance;
            // Blank values are treated as missing by GetStr, so each of these fields ends up empty
            // rather than null.
            _tuyaDeviceId = GetStr(config, "heartbeat:tuya:deviceId") ?? string.Empty;
            _tuyaIp = GetStr(config, "heartbeat:tuya:deviceIp") ?? string.Empty;
            _tuyaLocalKey = GetStr(config, "heartbeat:tuya:localKey") ?? string.Empty;
            // Missing or non-numeric interval falls back to 10 seconds, not the 120 shown in the
            // example above.
            _intervalSeconds = GetInt(config, "heartbeat:intervalSeconds", 10);
        }

        public void Start()
        {
            // Eagerly open the Tuya TCP connection so heartbeats fire on the first poll tick.
            if (string.IsNullOrWhiteSpace(_tuyaDeviceId) ||
                string.IsNullOrWhiteSpace(_tuyaIp) ||
                _tuyaLocalKey.Length != 16)
            {
                _log.LogWarning("[TuyaAdapter] Incomplete config for device '{Id}'. Need heartbeat:tuya:deviceId, heartbeat:tuya:deviceIp, heartbeat:tuya:localKey (16 chars).", DeviceInstanceId);
                return;
            }

            // Connections are owned by the shared manager, keyed by the device ID; this adapter
            // never closes them.
            _manager.GetOrCreate(_tuyaDeviceId, _tuyaIp, _tuyaLocalKey);
            _log.LogInformation("[TuyaAdapter] Provisioned for device '{Id}' (gwId={GwId}, ip={Ip}).", DeviceInstanceId, _tuyaDeviceId, _tuyaIp);
        }

        /// <summary>
        /// Called periodically to pull the latest timestamp from the underlying
        /// connection manager into this adapter's <see cref="HeartbeatAdapterBase"/> state.
        /// </summary>
        public void SyncHeartbeat()
        {
            // With no heartbeat reported yet, the adapter's recorded state is left unchanged.
            var last = _manager.GetLastHeartbeat(_tuyaDeviceId);
            if (last is not null)
                RecordHeartbeat(last.Value);
        }

        private static string? GetStr(Dictionary<string, object> cfg, string key)
            => cfg.TryGetValue(key, out var v) && v is string s && !string.IsNullOrWhiteSpace(s)
               ? s : null;

        private static int GetInt(Dictionary<string, object> cfg, string key, int def)
            => cfg.TryGetValue(key, out var v) && int.TryParse(v?.ToString(), out var i) ? i : def;
    }
}
