using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Collections.Concurrent;

namespace Dalsavik.Core.Metrics;

/// <summary>
/// Concurrent ingest buffer between the recording API and the store.
/// Enqueue is non-blocking (queue + Interlocked count); limits come from MetricBufferOptions.
/// </summary>
public sealed class MetricBuffer
{
    private readonly MetricBufferOptions _options;
    private readonly ILogger _log;
    private int _count;
    private readonly ConcurrentQueue<MetricSample> _queue = new();

    public MetricBuffer(MetricBufferOptions? options = null, ILogger? log = null)
    {
        _options = options ?? new MetricBufferOptions();
        _log = log ?? NullLogger.Instance;
    }

    /// <summary>Approximate number of buffered samples (lock-free; not exact under concurrency).</summary>
    public int Count => Volatile.Read(ref _count);

    /// <summary>
    /// Clamped to at least 1 so a zero or negative option never yields empty batches or an
    /// always-true size check.
    /// </summary>
    public int BufferSize => Math.Max(1, _options.BufferSize);
    public int FlushIntervalSeconds => Math.Max(1, _options.FlushIntervalSeconds);

    /// <summary>Enqueue a sample for asynchronous persistence. Non-blocking.</summary>
    public void Enqueue(MetricSample sample)
    {
        ArgumentNullException.ThrowIfNull(sample);
        _queue.Enqueue(sample);
        Interlocked.Increment(ref _count);
    }

    /// <summary>True when the queue holds at least BufferSize samples.</summary>
    public bool ShouldFlushBySize() => Count >= BufferSize;

    /// <summary>Drain up to <paramref name="max"/> samples from the queue.</summary>
    public List<MetricSample> Drain(int max)
    {
        // Capacity is only a hint; Count may lag concurrent enqueues, and a negative max would
        // throw here.
        var result = new List<MetricSample>(Math.Min(max, Count));
        // Stops at max even if more samples remain; the rest stay queued for the next call.
        while (result.Count < max && _queue.TryDequeue(out var s))
        {
            // Decrement per dequeued item keeps Count in step with the queue without a lock.
            Interlocked.Decrement(ref _count);
            result.Add(s);
        }
        return result;
    }

    /// <summary>
    /// Drain the buffer and hand each batch to <paramref name="writer"/> until the queue is empty.
    /// </summary>
    public async Task FlushToAsync(Func<IReadOnlyList<MetricSample>, CancellationToken, Task> writer, CancellationToken ct)
    {
        // Loops on the approximate Count, so samples enqueued during the flush are drained too.
        while (Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var batch = Drain(BufferSize);
            // Count can read positive while the queue is already empty under concurrency;
            // returning avoids an endless loop.
            if (batch.Count == 0) return;
            try
            {
                await writer(batch, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "[Metrics] Flush failed for {Count} samples — re-queueing.", batch.Count);
                // Re-queue the in-flight batch so a transient write failure doesn't lose data.
                foreach (var s in batch) Enqueue(s);
                throw;
            }
        }
    }
}
