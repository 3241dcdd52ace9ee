/*
 * Turns a cron expression and timezone from a workflow config into an endless asynchronous stream
 * of trigger events. The expression and timezone are resolved once. A loop then takes the next
 * occurrence after the current UTC time, waits until it and yields one event. The loop stops when
 * the caller cancels or when the schedule has no further occurrences.
 */
using System.Runtime.CompilerServices;
using Cronos;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Triggers;

namespace Dalsavik.Connectors.Infrastructure.Triggers;

public class CronTrigger : ITrigger
{
    private static readonly ILogger _log = NullLogger.Instance;

    public string TypeId => "CronTrigger";
    public string Title  => "Cron Schedule";
    public string Icon   => "⏰";
    public string Color  => "#7c3aed";
    public string Description => "Fires a workflow on a recurring cron schedule.";

    /// <summary>
    /// These setting names are the keys ListenAsync reads from config; only expression and timezone
    /// are read there, with the same defaults shown here.
    /// </summary>
    public IEnumerable<SettingDefinition> Properties => new[]
    {
        new SettingDefinition
        {
            Name = "expression", Label = "Cron Expression", Type = "text",
            Required = true, DefaultValue = "0 * * * *", Placeholder = "0 * * * *"
        },
        new SettingDefinition
        {
            Name = "timezone", Label = "Timezone", Type = "text",
            DefaultValue = "UTC", Placeholder = "UTC"
        },
        new SettingDefinition
        {
            Name = "label", Label = "Description", Type = "text",
            Placeholder = "Every hour"
        },
    };

    /// <summary>
    /// As an async iterator, the body only runs once enumeration starts, so a bad expression throws
    /// ArgumentException on the first MoveNextAsync, not on this call.
    /// </summary>
    public async IAsyncEnumerable<TriggerEvent> ListenAsync(
        Dictionary<string, object> config,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var expression = config.GetValueOrDefault("expression")?.ToString() ?? "0 * * * *";
        var timezoneId = config.GetValueOrDefault("timezone")?.ToString() ?? "UTC";

        CronExpression cron;
        try
        {
            // Auto-detect second-level expressions (6+ field format)
            var fieldCount = expression.Split(' ',
                StringSplitOptions.RemoveEmptyEntries).Length;
            cron = CronExpression.Parse(expression,
                fieldCount >= 6 ? CronFormat.IncludeSeconds : CronFormat.Standard);
        }
        catch (Exception ex)
        {
            throw new ArgumentException(
                $"Invalid cron expression '{expression}': {ex.Message}", ex);
        }

        TimeZoneInfo timezone;
        // A timezone id the system cannot resolve does not fail the trigger; the schedule runs in
        // UTC instead.
        try   { timezone = TimeZoneInfo.FindSystemTimeZoneById(timezoneId); }
        catch (Exception ex) {
            _log.LogDebug(ex, "[CronTrigger] Unknown timezone '{Timezone}' — using UTC.", timezoneId);
            timezone = TimeZoneInfo.Utc;
        }

        while (!cancellationToken.IsCancellationRequested)
        {
            var now  = DateTimeOffset.UtcNow;
            var next = cron.GetNextOccurrence(now, timezone);
            if (next == null) break; // Expression has no more occurrences

            var delay = next.Value - now;
            // Task.Delay accepts at most int.MaxValue milliseconds, about 24.8 days. A firing 60
            // days away waits that long, then loops to recompute instead of firing early.
            var maxDelay = TimeSpan.FromMilliseconds(int.MaxValue);
            if (delay > TimeSpan.Zero)
            {
                // Cancellation during the wait ends the stream quietly instead of throwing to the
                // consumer.
                try   { await Task.Delay(delay > maxDelay ? maxDelay : delay, cancellationToken); }
                catch (OperationCanceledException) { break; }
                // Waits longer than a single delay allows are split; recompute after each part.
                if (delay > maxDelay) continue;
            }

            yield return new TriggerEvent
            {
                Payload       = new { FiredAt = DateTime.UtcNow, Expression = expression },
                TriggerTypeId = TypeId
            };
        }
    }
}
