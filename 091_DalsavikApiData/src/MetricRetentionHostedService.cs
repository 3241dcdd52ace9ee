/*
 * Runs metric retention in the background until the host stops. After the startup delay it passes
 * the injected policy to the store's retention pass, then waits six hours and repeats. A failed
 * pass is logged and the loop goes on. Cancellation during either delay ends the task without an
 * exception.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Metrics;

namespace Dalsavik.Api.Data;

public sealed class MetricRetentionHostedService : BackgroundService
{
    private readonly IMetricStore              _store;
    private readonly MetricRetentionPolicy     _policy;
    private readonly ILogger<MetricRetentionHostedService> _log;

    public MetricRetentionHostedService(
        IMetricStore                        store,
        MetricRetentionPolicy               policy,
        ILogger<MetricRetentionHostedService> log)
    {
        _store  = store;
        _policy = policy;
        _log    = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Wait 2 minutes on startup to avoid contention during initial boot
        try { await Task.Delay(TimeSpan.FromMinutes(2), stoppingToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await _store.ApplyRetentionAsync(_policy, stoppingToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The filter lets OperationCanceledException from a pass escape unlogged, so a
                // shutdown during ApplyRetentionAsync ends ExecuteAsync. Other errors are only
                // logged, and the loop goes on to the six-hour wait.
                _log.LogWarning(ex, "[Metrics] Retention pass failed.");
            }

            // Breaking here rather than rethrowing ends ExecuteAsync normally when the host stops
            // during the wait.
            try { await Task.Delay(TimeSpan.FromHours(6), stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }
}
