/*
 * Counts accepted requests per key in a queue of timestamps. Each call first drops timestamps
 * older than the window, then admits the request only while fewer than the maximum remain.
 */
using System.Collections.Concurrent;

namespace Dalsavik.Api.Services.RateLimiting;

/// <summary>
/// Thread-safe, sliding-window rate limiter.
/// </summary>
public sealed class InProcessRateLimiter
{
    private readonly ConcurrentDictionary<string, Queue<DateTime>> _windows = new();

    public bool TryAcquire(string key, int maxRequests, TimeSpan window)
    {
        var now       = DateTime.UtcNow;
        var threshold = now - window;

        var queue = _windows.GetOrAdd(key, _ => new Queue<DateTime>());
        // Locking the key's own queue makes callers that share a key wait for each other. A
        // rejected call adds no timestamp.
        lock (queue)
        {
            while (queue.Count > 0 && queue.Peek() < threshold)
                queue.Dequeue();

            if (queue.Count >= maxRequests)
                return false;

            queue.Enqueue(now);
            return true;
        }
    }
}
