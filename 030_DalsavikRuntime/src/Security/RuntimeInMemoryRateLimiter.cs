/*
 * Sliding-window rate limiter that keeps, in memory, the UTC times of accepted requests for each
 * key.
 */
using System.Collections.Concurrent;

namespace Dalsavik.Runtime.Security;

public sealed class RuntimeInMemoryRateLimiter
{
   private readonly ConcurrentDictionary<string, Queue<DateTime>> _windows = new();

   public bool TryAcquire(string key, int maxRequests, TimeSpan window)
   {
      var now = DateTime.UtcNow;
      var cutoff = now - window;
      var queue = _windows.GetOrAdd(key, _ => new Queue<DateTime>());
      // Locking the per-key queue serializes callers of one key; expired stamps are dropped first,
      // so at 10 per 5 minutes an eleventh call inside the window returns false and is not
      // recorded.
      lock (queue)
      {
         while (queue.Count > 0 && queue.Peek() < cutoff)
            queue.Dequeue();

         if (queue.Count >= maxRequests)
            return false;

         queue.Enqueue(now);
         return true;
      }
   }
}
