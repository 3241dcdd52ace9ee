/*
 * Gates a run on the current weekday and time of day in a configured timezone, using only node
 * settings. Simulation always passes. Otherwise the timezone id is resolved with a fallback to
 * UTC, the weekday is checked against an allowed-days list using ISO numbers (Monday 1 to Sunday
 * 7), and the time is checked against an inclusive HH:mm range that may cross midnight. A miss
 * becomes a Blocked outcome, or a Fail when blockBehavior is "fail". An empty day list or a
 * missing bound skips that check.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Automation;

public sealed class TimeWindowCheckerExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "automation";
    public override string CapabilityId => "timeWindowChecker";

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance   node,
        DeviceInstance device,
        ExecutionContext ctx,
        CancellationToken ct)
    {
        // Settings are the source of truth — no device needed.
        var s         = node.Settings;
        string timeFrom     = s.GetValueOrDefault("timeFrom")?.ToString() ?? string.Empty;
        string timeTo       = s.GetValueOrDefault("timeTo")?.ToString()   ?? string.Empty;
        string allowedDays  = s.GetValueOrDefault("allowedDays")?.ToString() ?? string.Empty;
        string timezone     = s.GetValueOrDefault("timezone")?.ToString()   ?? "UTC";
        string blockBehavior = s.GetValueOrDefault("blockBehavior")?.ToString() ?? "block";

        ResolveInput(node, ctx);

        // Simulation: always pass through.
        if (ctx.ExecutionMode == ExecutionMode.Simulation)
        {
            // This returns before any setting is validated, so a malformed time or an unknown
            // timezone never fails in simulation.
            return Task.FromResult(
                StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                    new { insideWindow = true, currentTime = DateTime.UtcNow.ToString("HH:mm"), wasSimulated = true }));
        }

        // Resolve timezone
        TimeZoneInfo tz;
        // Any exception from the lookup falls back to UTC. The messages and output still show the
        // configured name, not "UTC".
        try   { tz = TimeZoneInfo.FindSystemTimeZoneById(timezone); }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "[{ConnectorId}.{CapabilityId}] Unknown timezone '{Timezone}' — using UTC.", ConnectorId, CapabilityId, timezone);
            tz = TimeZoneInfo.Utc;
        }

        DateTime localNow  = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz);
        TimeSpan nowTime   = localNow.TimeOfDay;

        // Day-of-week check
        if (!string.IsNullOrWhiteSpace(allowedDays))
        {
            var dayMap = ParseAllowedDays(allowedDays);
            // DayOfWeek numbers Sunday as 0, so it is moved to 7 to match the ISO numbers: Sunday
            // gives 7 and Wednesday gives 3.
            int today  = localNow.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)localNow.DayOfWeek;
            // If no token in the list was recognised, e.g. "xyz", the set is empty and the day
            // check is skipped rather than blocking.
            if (dayMap.Count > 0 && !dayMap.Contains(today))
            {
                string reason = $"Time window: today ({localNow:ddd}) is not in allowed days ({allowedDays}).";
                return Task.FromResult(MakeOutcome(blockBehavior, node, reason));
            }
        }

        // Time range check
        if (!string.IsNullOrWhiteSpace(timeFrom) && !string.IsNullOrWhiteSpace(timeTo))
        {
            // The range is checked only when both bounds are set. A malformed bound is a hard Fail
            // no matter what blockBehavior says.
            if (!TimeSpan.TryParseExact(timeFrom, @"hh\:mm", null, out var tFrom) ||
                !TimeSpan.TryParseExact(timeTo,   @"hh\:mm", null, out var tTo))
            {
                return Task.FromResult(
                    StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                        "TimeWindowChecker: 'timeFrom' / 'timeTo' must be HH:mm format."));
            }

            // Handle overnight windows (e.g. 22:00–06:00)
            bool inWindow = tFrom <= tTo
                ? nowTime >= tFrom && nowTime <= tTo
                : nowTime >= tFrom || nowTime <= tTo;

            // With 22:00–06:00, tFrom > tTo, so the OR branch applies: 23:15 and 05:00 are inside
            // and 12:00 is outside. Both ends are inclusive, but nowTime carries seconds, so
            // 06:00:30 is already outside.
            if (!inWindow)
            {
                string reason = $"Time window: current time {localNow:HH:mm} ({timezone}) is outside {timeFrom}–{timeTo}.";
                return Task.FromResult(MakeOutcome(blockBehavior, node, reason));
            }
        }

        // Reaching here means every configured check passed, or that none was configured.
        return Task.FromResult(
            StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                insideWindow = true,
                currentTime  = localNow.ToString("HH:mm"),
                currentDay   = localNow.DayOfWeek.ToString(),
                timezone
            }));
    }

    // ── Helper ────────────────────────────────────────────────────────────────

    private StepOutcome MakeOutcome(string behavior, NodeInstance node, string reason) =>
        behavior == "fail"
            ? StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, reason)
            : StepOutcome.Blocked(node.NodeId, node.NodeType, node.Label, reason);

    /// <summary>Parse a comma-separated string like "Mon,Tue,Wed" or "1,2,3" into a set of ISO day numbers.</summary>
    private static HashSet<int> ParseAllowedDays(string raw)
    {
        var result = new HashSet<int>();
        // Names match case-insensitively in both short and full forms, e.g. "MON" or "Monday".
        var dayNames = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["mon"] = 1, ["monday"]    = 1,
            ["tue"] = 2, ["tuesday"]   = 2,
            ["wed"] = 3, ["wednesday"] = 3,
            ["thu"] = 4, ["thursday"]  = 4,
            ["fri"] = 5, ["friday"]    = 5,
            ["sat"] = 6, ["saturday"]  = 6,
            ["sun"] = 7, ["sunday"]    = 7,
        };
        foreach (var token in raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Numbers outside 1–7 such as "0" or "8" and unknown names are dropped without error.
            // Duplicates collapse in the set, so "Mon, tue,5,1" gives {1, 2, 5}.
            if (int.TryParse(token, out int n) && n >= 1 && n <= 7)
                result.Add(n);
            else if (dayNames.TryGetValue(token, out int mapped))
                result.Add(mapped);
        }
        return result;
    }
}
