/*
 * Stamps the node's resolved input with the current time. ExecuteAsync takes one UTC reading,
 * converts it into the configured time zone (exact id lookup first, then a case-insensitive match
 * on id or standard name, else UTC), formats it and builds a dictionary of timestamp fields.
 * MergeWithInput then adds the input's top-level properties to that dictionary. Where names
 * collide, the added timestamp fields win.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Automation;

/// <summary>
/// Adds current timestamp fields to the data passing through this node.
/// Useful for stamping readings from external sensors or time-tracking log entries.
///
/// Configuration:
///   timezone   = TimeZoneInfo ID (e.g. "Eastern Standard Time" / "America/New_York")
///   format     = .NET date format string (e.g. "yyyy-MM-dd HH:mm:ss" or "O" for ISO 8601)
///   fieldName  = Name of the added timestamp field (default: "timestamp")
///   includeEpoch = "false" to omit "timestampEpoch" (Unix seconds) and "timestampEpochMs"
///
/// Output: input object merged with the timestamp fields.
/// </summary>
public sealed class TimestampEnricherExecutor : CapabilityExecutor
{
    public override string ConnectorId    => "automation";
    public override string CapabilityId   => "timestampEnricher";

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        ExecutionContext ctx, CancellationToken ct)
    {
        var s            = node.Settings;
        var timezone     = s.GetValueOrDefault("timezone")?.ToString()     ?? "UTC";
        var format       = s.GetValueOrDefault("format")?.ToString()       ?? "yyyy-MM-dd HH:mm:ss";
        var fieldName    = s.GetValueOrDefault("fieldName")?.ToString()    ?? "timestamp";
        // Epoch fields are on unless the setting is exactly lower-case "false"; "False" still
        // includes them.
        var includeEpoch = s.GetValueOrDefault("includeEpoch")?.ToString() != "false";

        var input = ResolveInput(node, ctx);
        // A single reading feeds every field, so the formatted, UTC, local and epoch values all
        // describe the same instant.
        var utcNow = DateTime.UtcNow;

        // Resolve timezone by ID first, then by name
        DateTimeOffset localTime;
        // Starts as the raw setting; each branch below overwrites it with the zone's DisplayName
        // or "UTC (fallback)".
        var resolvedTz = timezone;
        try
        {
            var tz = TimeZoneInfo.FindSystemTimeZoneById(timezone);
            localTime   = TimeZoneInfo.ConvertTime(new DateTimeOffset(utcNow, TimeSpan.Zero), tz);
            resolvedTz  = tz.DisplayName;
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "[{ConnectorId}.{CapabilityId}] Unknown timezone '{Timezone}' — trying name fallback.",
                ConnectorId, CapabilityId, timezone);
            // Try matching by ID or standard name, ignoring case
            try
            {
                // Reached when the exact id lookup throws. The case-insensitive scan over all
                // system zones can still match, for example, a differently cased id.
                var tz = TimeZoneInfo.GetSystemTimeZones()
                    .FirstOrDefault(t => t.Id.Equals(timezone, StringComparison.OrdinalIgnoreCase)
                                      || t.StandardName.Equals(timezone, StringComparison.OrdinalIgnoreCase));
                if (tz != null)
                {
                    localTime  = TimeZoneInfo.ConvertTime(new DateTimeOffset(utcNow, TimeSpan.Zero), tz);
                    resolvedTz = tz.DisplayName;
                }
                else
                {
                    // An unknown zone does not fail the step: the time stays UTC and the reported
                    // timezone says so.
                    localTime  = new DateTimeOffset(utcNow, TimeSpan.Zero); // UTC fallback
                    resolvedTz = "UTC (fallback)";
                }
            }
            catch (Exception ex2)
            {
                Logger.LogDebug(ex2, "[{ConnectorId}.{CapabilityId}] Timezone fallback failed — using UTC.",
                    ConnectorId, CapabilityId);
                localTime  = new DateTimeOffset(utcNow, TimeSpan.Zero);
                resolvedTz = "UTC (fallback)";
            }
        }

        string formatted;
        try
        {
            // Formats with the current culture. An invalid single-letter standard specifier throws
            // FormatException and falls back to the default pattern.
            formatted = localTime.ToString(format);
        }
        catch (FormatException ex)
        {
            Logger.LogDebug(ex, "[automation.timestampEnricher] Date format failed — using fallback format.");
            formatted = localTime.ToString("yyyy-MM-dd HH:mm:ss");
        }

        // With the default fieldName "timestamp" this yields timestamp, timestampUtc and
        // timestampLocal. "timezone" and "dayOfWeek" keep fixed names whatever fieldName is.
        var enrichment = new Dictionary<string, object>
        {
            [fieldName]                = formatted,
            [fieldName + "Utc"]        = utcNow.ToString("O"),
            [fieldName + "Local"]      = localTime.ToString("O"),
            ["timezone"]               = resolvedTz,
            ["dayOfWeek"]              = localTime.DayOfWeek.ToString(),
        };

        if (includeEpoch)
        {
            // utcNow has Kind Utc, so this offset is zero. The epoch values count from
            // 1970-01-01T00:00:00Z in seconds and milliseconds.
            enrichment[fieldName + "Epoch"]   = new DateTimeOffset(utcNow).ToUnixTimeSeconds();
            enrichment[fieldName + "EpochMs"] = new DateTimeOffset(utcNow).ToUnixTimeMilliseconds();
        }

        var merged = MergeWithInput(input, enrichment);
        return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, merged));
    }

    private object MergeWithInput(object? input, Dictionary<string, object> enrichment)
    {
        // Enrichment is copied in first, so the ContainsKey check below keeps a timestamp field
        // over an input property with the same name.
        var result = new Dictionary<string, object>(enrichment);

        if (input == null) return result;
        try
        {
            // A string input is parsed as JSON directly. A string that is not JSON throws and ends
            // up whole under _originalInput.
            var json = input as string ?? System.Text.Json.JsonSerializer.Serialize(input);

            using var document = System.Text.Json.JsonDocument.Parse(json);
            var element = document.RootElement;
            if (element.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                foreach (var prop in element.EnumerateObject())
                {
                    if (!result.ContainsKey(prop.Name))
                        result[prop.Name] = prop.Value.ToString();
                }
            }
            else
            {
                // Arrays, numbers and other non-object roots are kept whole as JSON text.
                result["_originalInput"] = json;
            }
        }
        catch (System.Text.Json.JsonException ex)
        {
            Logger.LogDebug(ex, "[{ConnectorId}.{CapabilityId}] Input merge skipped — keeping original.",
                ConnectorId, CapabilityId);
            result["_originalInput"] = input!;
        }

        return result;
    }
}
