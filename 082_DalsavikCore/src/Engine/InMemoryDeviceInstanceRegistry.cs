/*
 * Keeps device instances in a dictionary keyed by DeviceInstanceId and a list of health-change
 * handlers, with one lock guarding both. UpdateHealth is the only path that raises events. It
 * changes the stored device under the lock, builds a DeviceHealthEvent and copies the handler
 * list, then calls the handlers after releasing the lock. Handlers added through OnHealthChanged
 * are never removed.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Core.Engine;

/// <summary>
/// In-memory implementation of <see cref="IDeviceInstanceRegistry"/> for testing
/// and small-scale self-hosted deployments. Thread-safe via object-level lock.
/// </summary>
public class InMemoryDeviceInstanceRegistry : IDeviceInstanceRegistry
{
    private readonly Dictionary<string, DeviceInstance> _store = new();
    private readonly List<Action<DeviceHealthEvent>> _handlers = new();
    private readonly object _lock = new();
    /// <summary>
    /// NullLogger discards everything, so handler failures logged below leave no trace.
    /// </summary>
    private static readonly ILogger _log = NullLogger.Instance;

    /// <inheritdoc />
    public DeviceInstance? Get(string deviceInstanceId)
    {
        lock (_lock)
        {
            return _store.TryGetValue(deviceInstanceId, out var d) ? d : null;
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<DeviceInstance> GetAll()
    {
        lock (_lock)
        {
            return _store.Values.ToList();
        }
    }

    /// <inheritdoc />
    public void Register(DeviceInstance device)
    {
        lock (_lock)
        {
            // This is the same overwrite as Update, so a second Register with an existing id
            // replaces the earlier object.
            _store[device.DeviceInstanceId] = device;
        }
    }

    /// <inheritdoc />
    public void Update(DeviceInstance device)
    {
        lock (_lock)
        {
            _store[device.DeviceInstanceId] = device;
        }
    }

    /// <inheritdoc />
    public bool Remove(string deviceInstanceId)
    {
        lock (_lock)
        {
            return _store.Remove(deviceInstanceId);
        }
    }

    /// <inheritdoc />
    public DeviceHealthEvent? UpdateHealth(string deviceInstanceId, DeviceHealthStatus newStatus, string? reason = null)
    {
        DeviceHealthEvent? evt = null;
        List<Action<DeviceHealthEvent>> handlers;

        lock (_lock)
        {
            // Unknown ids and unchanged statuses both return null without raising an event, so
            // repeated reports of the same status stay silent.
            if (!_store.TryGetValue(deviceInstanceId, out var device))
                return null;

            if (device.HealthStatus == newStatus)
                return null; // No change; no event.

            var previousStatus = device.HealthStatus;
            // This changes the stored instance in place, so any caller holding the object returned
            // by Get sees the new status at once.
            device.HealthStatus = newStatus;
            device.HealthChangedAt = DateTime.UtcNow;
            device.HealthReason = reason;

            // Only a change into Healthy refreshes LastSeenAt; moving to Degraded or Offline keeps
            // the previous value.
            if (newStatus == DeviceHealthStatus.Healthy)
                device.LastSeenAt = DateTime.UtcNow;

            evt = new DeviceHealthEvent
            {
                DeviceInstanceId = device.DeviceInstanceId,
                DisplayName = device.DisplayName,
                PreviousStatus = previousStatus,
                CurrentStatus = newStatus,
                Timestamp = device.HealthChangedAt.Value,
                Reason = reason
            };

            // The handler list is copied inside the lock so handlers can run outside it, and a
            // handler that calls OnHealthChanged cannot alter the list being iterated.
            handlers = _handlers.ToList();
        }

        // Fire handlers outside the lock; swallow exceptions to avoid affecting healthcheck thread.
        foreach (var handler in handlers)
        {
            // Each handler is isolated: one that throws does not stop later handlers or the
            // returned event.
            try
            {
                handler(evt);
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "[InMemoryDeviceInstanceRegistry] Health handler threw — continuing.");
            }
        }

        return evt;
    }

    /// <inheritdoc />
    public void OnHealthChanged(Action<DeviceHealthEvent> handler)
    {
        lock (_lock)
        {
            _handlers.Add(handler);
        }
    }
}
