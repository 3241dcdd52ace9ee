using Dalsavik.Core.Connectors;

namespace Dalsavik.Core.Engine;

/// <summary>
/// Tracks heartbeats received from one device instance over a given protocol
/// and evaluates its health against the expected heartbeat interval.
/// </summary>
public interface IHeartbeatAdapter
{
    string DeviceInstanceId        { get; }
    string ProtocolType            { get; }
    /// <summary>
    /// The expected interval is the baseline EvaluateHealth uses to judge the gap since the last
    /// recorded heartbeat.
    /// </summary>
    int    ExpectedIntervalSeconds { get; }

    void               RecordHeartbeat(DateTime receivedAt);
    /// <summary>
    /// The current time is passed in rather than read from the clock, so the caller controls the
    /// moment health is judged at.
    /// </summary>
    DeviceHealthStatus EvaluateHealth(DateTime now);
}
