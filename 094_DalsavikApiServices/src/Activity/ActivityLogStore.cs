using System.Collections.Concurrent;

namespace Dalsavik.Api.Services.Activity;

/// <summary>
/// Keeps at most 200 action contexts and evicts the oldest by insertion order. Lookups are
/// lock-free, while insertion and eviction are serialised by a lock.
/// </summary>
public sealed class ActivityLogStore
{
    private const int MaxActions = 200;

    private readonly ConcurrentDictionary<string, ActivityActionContext> _actions = new();
    private readonly Queue<string> _insertionOrder = new();
    private readonly object _evictionLock = new();

    public ActivityActionContext GetOrCreate(string actionId, string? label = null)
    {
        // Fast path that avoids the lock when the action already exists; in that case the label
        // argument is ignored.
        if (_actions.TryGetValue(actionId, out var existing))
            return existing;

        var context = new ActivityActionContext(actionId, label ?? string.Empty);

        lock (_evictionLock)
        {
            if (_actions.TryAdd(actionId, context))
            {
                _insertionOrder.Enqueue(actionId);
                Evict();
            }
            else
            {
                // Another thread added the same id between the fast-path check and taking the
                // lock, so that thread's context is returned instead.
                _actions.TryGetValue(actionId, out context);
            }
        }

        return context!;
    }

    public ActivityActionContext? TryGet(string actionId) =>
        _actions.TryGetValue(actionId, out var context) ? context : null;

    public IReadOnlyList<ActivityActionContext> GetAll()
    {
        lock (_evictionLock)
        {
            return _insertionOrder
                .Select(id => _actions.TryGetValue(id, out var ctx) ? ctx : null)
                .OfType<ActivityActionContext>()
                .ToList();
        }
    }

    private void Evict()
    {
        // Adding the 201st id evicts the first one, which keeps the count at 200.
        while (_insertionOrder.Count > MaxActions)
        {
            var oldest = _insertionOrder.Dequeue();
            _actions.TryRemove(oldest, out _);
        }
    }
}
