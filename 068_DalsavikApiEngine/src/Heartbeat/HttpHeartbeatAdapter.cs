using Dalsavik.Core.Engine;

namespace Dalsavik.Api.Engine.Heartbeat
{
    /// <summary>
    /// Adapter for HTTP Pull devices — monitors the timestamp of the last successful HTTP request.
    /// </summary>
    public sealed class HttpHeartbeatAdapter : HeartbeatAdapterBase
    {
        public override string DeviceInstanceId { get; }
        public override string ProtocolType => "HTTP";
        public override int ExpectedIntervalSeconds => _intervalSeconds;

        private readonly int _intervalSeconds;

        public HttpHeartbeatAdapter(string deviceInstanceId, Dictionary<string, object> config)
        {
            DeviceInstanceId = deviceInstanceId;

            // Missing or non-integer values fall back to 60 seconds; the value is read through
            // ToString so both numbers and numeric strings are accepted.
            _intervalSeconds = config.TryGetValue("heartbeat:intervalSeconds", out var iRaw)
                               && int.TryParse(iRaw?.ToString(), out var i) ? i : 60;
        }
    }
}
