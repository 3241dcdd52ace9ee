using Dalsavik.Core.Connectors;

namespace Dalsavik.Core.Engine;

/// <summary>
/// In-memory registry of active heartbeat adapters, keyed by (DeviceInstanceId, ProtocolType).
/// </summary>
public sealed class HeartbeatAdapterRegistry : IHeartbeatAdapterRegistry
{
    /// <summary>
    /// Composite key lets one device carry one adapter per protocol.
    /// </summary>
    private readonly Dictionary<(string DeviceInstanceId, string ProtocolType), IHeartbeatAdapter> _store = new();
    private readonly object _lock = new();

    /// <summary>Registers an adapter, replacing any existing adapter with the same key.</summary>
    public void Register(IHeartbeatAdapter adapter)
    {
        lock (_lock)
        {
            // Last registration wins for a given device and protocol.
            _store[(adapter.DeviceInstanceId, adapter.ProtocolType)] = adapter;
        }
    }

    /// <summary>Gets all adapters for a given device instance.</summary>
    public IReadOnlyList<IHeartbeatAdapter> GetAdapters(string deviceInstanceId)
    {
        lock (_lock)
        {
            // Returns a copied list, so callers may enumerate it after the lock is released; an
            // unknown device yields an empty list.
            return _store.Values
                .Where(a => a.DeviceInstanceId == deviceInstanceId)
                .ToList();
        }
    }

    /// <summary>Gets all active adapters.</summary>
    public IReadOnlyList<IHeartbeatAdapter> GetAll()
    {
        lock (_lock)
        {
            // Snapshot copy taken under the lock for the same reason.
            return _store.Values.ToArray();
        }
    }

    /// <summary>Removes adapters for a device instance.</summary>
    public void Remove(string deviceInstanceId)
    {
        lock (_lock)
        {
            // Keys are collected first because removing from the dictionary while enumerating its
            // keys would throw.
            var keysToRemove = _store.Keys
                .Where(k => k.DeviceInstanceId == deviceInstanceId)
                .ToList();

            foreach (var key in keysToRemove)
                _store.Remove(key);
        }
    }
}
