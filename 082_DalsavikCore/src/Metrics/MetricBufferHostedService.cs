/*
 * Runs a background loop that sleeps for the buffer's flush interval and then asks the store to
 * flush, but only when the buffer reports pending samples. It reads MetricBuffer only for its
 * interval, size and count; the store's FlushAsync does the writing. Periodic failures are logged
 * and the loop keeps going. StopAsync runs one more flush before handing off to the base shutdown.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dalsavik.Core.Metrics;

/// <summary>
/// Background flusher. Flushes IMetricStore on the configured interval while the buffer holds samples,
/// and once more on shutdown.
/// </summary>
public sealed class MetricBufferHostedService : BackgroundService
{
    private readonly MetricBuffer _buffer;
    private readonly IMetricStore _store;
    private readonly ILogger<MetricBufferHostedService> _log;

    public MetricBufferHostedService(MetricBuffer buffer, IMetricStore store, ILogger<MetricBufferHostedService> log)
    {
        _buffer = buffer;
        _store = store;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // FlushIntervalSeconds is clamped to at least 1, so a configured 0 still gives a 1-second
        // tick. The default of 30 gives 30 seconds.
        var interval = TimeSpan.FromSeconds(_buffer.FlushIntervalSeconds);
        _log.LogInformation("[Metrics] Buffer flusher started (every {Seconds}s, size {Size}).",
            _buffer.FlushIntervalSeconds, _buffer.BufferSize);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(interval, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A stop during the wait ends the loop without flushing. StopAsync performs the
                // last flush.
                break;
            }
            try
            {
                // Count is approximate, so a racing enqueue may wait one more interval. An idle
                // tick makes no store call.
                if (_buffer.Count > 0)
                    await _store.FlushAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The filter lets cancellation leave the loop instead of being logged as a
                // failure.
                _log.LogWarning(ex, "[Metrics] Periodic flush failed.");
            }
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Errors here are logged rather than thrown, so base.StopAsync still runs and cancels
            // the loop.
            await _store.FlushAsync(cancellationToken).ConfigureAwait(false);
            _log.LogInformation("[Metrics] Shutdown flush complete.");
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "[Metrics] Shutdown flush failed.");
        }
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
    }
}
