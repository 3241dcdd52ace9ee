using Dalsavik.Core.Connectors;

namespace Dalsavik.Core.Engine;

/// <summary>
/// Base implementation of <see cref="IHeartbeatAdapter"/> tracking the last
/// received heartbeat timestamp and evaluating health against
/// the expected interval.
/// </summary>
public abstract class HeartbeatAdapterBase : IHeartbeatAdapter
{
    /// <summary>
    /// Guards the nullable timestamp, which cannot be read or written atomically across threads.
    /// </summary>
    private readonly object _lock = new();
    private DateTime? _lastHeartbeatAt;

    public abstract string DeviceInstanceId { get; }
    public abstract string ProtocolType { get; }
    public abstract int ExpectedIntervalSeconds { get; }

    /// <summary>
    /// Keeps the newest timestamp only; an equal or older one leaves the stored value unchanged.
    /// </summary>
    public void RecordHeartbeat(DateTime receivedAt)
    {
        lock (_lock)
        {
            // Ignore out-of-order heartbeats (older timestamps).
            if (!_lastHeartbeatAt.HasValue || receivedAt > _lastHeartbeatAt.Value)
                _lastHeartbeatAt = receivedAt;
        }
    }

    /// <summary>
    /// Evaluates health based on elapsed time since last heartbeat.
    /// Healthy if within expected interval; Degraded if within 2× interval;
    /// Offline if beyond that. Unknown if never heard from.
    /// </summary>
    public DeviceHealthStatus EvaluateHealth(DateTime now)
    {
        // The timestamp is copied under the lock and evaluated outside it so the interval lookup
        // runs without holding the lock.
        DateTime? last;
        lock (_lock)
        {
            last = _lastHeartbeatAt;
        }

        if (!last.HasValue)
            return DeviceHealthStatus.Unknown;

        // A future heartbeat timestamp gives a negative elapsed time and therefore counts as
        // Healthy.
        var elapsed = now - last.Value;
        var interval = TimeSpan.FromSeconds(ExpectedIntervalSeconds);

        // Boundaries are inclusive: with a 15 s interval, 15 s elapsed is Healthy, 30 s is
        // Degraded and 30.001 s is Offline.
        if (elapsed <= interval)
            return DeviceHealthStatus.Healthy;

        if (elapsed <= interval + interval)
            return DeviceHealthStatus.Degraded;

        return DeviceHealthStatus.Offline;
    }

    /// <summary>
    /// Gets the timestamp of the last received heartbeat, or null if never received.
    /// </summary>
    public DateTime? LastHeartbeatAt
    {
        // Read under the same lock as writes so callers never see a torn value.
        get
        {
            lock (_lock)
            {
                return _lastHeartbeatAt;
            }
        }
    }
}
