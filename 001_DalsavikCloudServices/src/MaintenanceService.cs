/*
 * Runs a background loop that waits the configured interval, then in a fresh scope expires queued
 * commands that no agent picked up within five minutes and deletes heartbeat rows beyond the
 * newest 1000 per instance. Any error in a cycle is logged as a warning and the loop goes on to
 * the next cycle. Cancellation that arrives during a cycle while the service is stopping is logged
 * at debug level only.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Dalsavik.Cloud.Data;

namespace Dalsavik.Cloud.Services;

/// <summary>
/// Runs every five minutes (Maintenance:IntervalSeconds), expiring unclaimed commands and trimming heartbeat history.
/// </summary>
public sealed class MaintenanceService : BackgroundService
{
    private readonly IServiceProvider _services;
    private readonly ILogger<MaintenanceService> _log;

    /// <summary>
    /// Read once in the constructor, so a configuration change takes effect only after a restart.
    /// </summary>
    private readonly TimeSpan Interval;

    // Maintenance:IntervalSeconds (default 300) sets the cycle, as Scheduler:PollIntervalSeconds does for the scheduler.
    public MaintenanceService(
        IServiceProvider services,
        ILogger<MaintenanceService> log,
        IConfiguration config) =>
        (_services, _log, Interval) = (services, log, TimeSpan.FromSeconds(config.GetValue("Maintenance:IntervalSeconds", 300)));

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // The wait comes first, so no cleanup runs at startup; a cancellation here throws
            // outside the try block and ends ExecuteAsync.
            await Task.Delay(Interval, stoppingToken);

            try
            {
                // A new scope per cycle gives each pass its own DbContext instead of holding one
                // for the service's lifetime.
                using var scope = _services.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<DalsavikCloudDbContext>();

                // The five-minute age is fixed and independent of Interval.
                var expireBefore = DateTime.UtcNow.AddMinutes(-5);
                var expiredCommands = await db.CommandQueue
                    .Where(c => c.PickedUpAt == null && c.CreatedAt < expireBefore)
                    .ToListAsync(stoppingToken);

                foreach (var cmd in expiredCommands)
                {
                    // Setting both timestamps and an error result makes expired commands look
                    // finished; these edits are only persisted by SaveChangesAsync below.
                    cmd.PickedUpAt = DateTime.UtcNow;
                    cmd.CompletedAt = DateTime.UtcNow;
                    cmd.Result      = "{\"error\": \"expired\"}";
                }

                // Ranks each instance's logs newest first and deletes ranks above 1000, so an
                // instance with 1250 rows loses its 250 oldest; raw SQL executes immediately,
                // outside change tracking.
                var trimmed = await db.Database.ExecuteSqlRawAsync(
                    @"DELETE h FROM HeartbeatLogs h
                      INNER JOIN (
                          SELECT Id FROM (
                              SELECT Id, ROW_NUMBER() OVER (
                                  PARTITION BY InstanceId ORDER BY ReceivedAt DESC
                              ) AS RowNum
                              FROM HeartbeatLogs
                          ) ranked
                          WHERE RowNum > 1000
                      ) toDelete ON h.Id = toDelete.Id",
                    stoppingToken);

                // The heartbeat delete has already run, so a failure here leaves logs trimmed but
                // commands unchanged.
                await db.SaveChangesAsync(stoppingToken);

                if (expiredCommands.Count > 0)
                    _log.LogInformation("[Maintenance] Expired {Count} commands.", expiredCommands.Count);
                if (trimmed > 0)
                    _log.LogInformation("[Maintenance] Trimmed {Count} old heartbeat log entries.", trimmed);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // The filter limits this branch to shutdown; other cancellations fall to the
                // general handler.
                _log.LogDebug("[Maintenance] Cleanup cycle cancelled during shutdown.");
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "[Maintenance] Error during cleanup cycle.");
            }
        }
    }
}
