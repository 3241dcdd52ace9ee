/*
 * Two smart-lock actions, reading the access log and checking the lock state, turn a node's
 * settings into one brand-specific GET request with a bearer token and map the reply to a step
 * result. Both take the same path: read settings with defaults, return canned data in test mode,
 * build the URL from lockBrand, send through a client that is created and disposed on each call,
 * then report non-success statuses through FailHttp and any thrown exception through FailUser.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Dalsavik.Core.Connectors;
using Microsoft.Extensions.Logging;

namespace Dalsavik.Connector.Hospitality;

// ============================================================================
// GetAccessLogExecutor: read the smart lock's access log.
// ============================================================================
public sealed class GetAccessLogExecutor : CapabilityExecutor
{
    public override string ConnectorId => "smartLock";
    public override string CapabilityId => "getAccessLog";

    public override async System.Threading.Tasks.Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var settings = node.Settings;
        // A missing lockBrand falls back to nuki; a missing endpoint, token or lock id becomes an
        // empty string and is placed into the URL or header as it is.
        var lockBrand = settings.GetValueOrDefault("lockBrand")?.ToString() ?? "nuki";
        var apiEndpoint = settings.GetValueOrDefault("apiEndpoint")?.ToString() ?? "";
        var apiToken = settings.GetValueOrDefault("apiToken")?.ToString() ?? "";
        var lockId = settings.GetValueOrDefault("lockId")?.ToString() ?? "";
        // maxEntries falls back to 50 when it is absent or not an integer; otherwise the parsed
        // number goes into the query string unchanged.
        var maxEntries = int.TryParse(settings.GetValueOrDefault("maxEntries")?.ToString(), out var me) ? me : 50;

        // Test mode returns two fabricated entries without any network call, and unlike the live
        // result it also sets loggable = true.
        if (ctx.ExecutionMode == Dalsavik.Core.Engine.ExecutionMode.Test)
        {
            var sample = new[]
            {
                new { timestamp = DateTime.UtcNow.AddHours(-2).ToString("O"), code = "code-001", occupant = "John Doe", eventType = "unlock", source = "keypad" },
                new { timestamp = DateTime.UtcNow.AddHours(-1).ToString("O"), code = "code-001", occupant = "John Doe", eventType = "lock", source = "auto" }
            };
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { entries = sample, count = sample.Length, ok = true, loggable = true });
        }

        try
        {
            var url = lockBrand switch
            {
                "nuki" => $"{apiEndpoint.TrimEnd('/')}/smartlock/{lockId}/log?count={maxEntries}",
                "yale" => $"{apiEndpoint.TrimEnd('/')}/locks/{lockId}/events?limit={maxEntries}",
                "aqara" => $"{apiEndpoint.TrimEnd('/')}/devices/{lockId}/log?limit={maxEntries}",
                _ => $"{apiEndpoint.TrimEnd('/')}/locks/{lockId}/log?limit={maxEntries}",
            };

            var req = new HttpRequestMessage(HttpMethod.Get, url);
            // TryAddWithoutValidation sets the header without format checks, so an empty token
            // still sends "Bearer ".
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + apiToken);

            using var http = HospitalityHttp.Create(15);
            using var resp = await http.SendAsync(req, ct);
            // The body is read before the status check so that FailHttp can be given the raw error
            // text.
            var responseBody = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                return FailHttp(node, resp.StatusCode, responseBody,
                    HttpUserMessage(resp.StatusCode, "read the access log"));
            }

            var result = JsonSerializer.Deserialize<JsonElement>(responseBody);
            // Only a top-level JSON array is counted; an object wrapper is still returned whole in
            // entries but gives count 0.
            var count = result.ValueKind == JsonValueKind.Array ? result.GetArrayLength() : 0;

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { entries = result, count, ok = true });
        }
        catch (Exception ex)
        {
            // Network errors, cancellation and malformed JSON all end here and become one
            // user-facing failure logged at Warning.
            return FailUser(node, "Unable to read the access log. Check lock connection and settings.", ex, LogLevel.Warning);
        }
    }
}

// ============================================================================
// CheckLockStateExecutor: get current lock state (locked/unlocked).
// ============================================================================
public sealed class CheckLockStateExecutor : CapabilityExecutor
{
    public override string ConnectorId => "smartLock";
    public override string CapabilityId => "checkLockState";

    public override async System.Threading.Tasks.Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var settings = node.Settings;
        var lockBrand = settings.GetValueOrDefault("lockBrand")?.ToString() ?? "nuki";
        var apiEndpoint = settings.GetValueOrDefault("apiEndpoint")?.ToString() ?? "";
        var apiToken = settings.GetValueOrDefault("apiToken")?.ToString() ?? "";
        var lockId = settings.GetValueOrDefault("lockId")?.ToString() ?? "";

        if (ctx.ExecutionMode == Dalsavik.Core.Engine.ExecutionMode.Test)
        {
            // Test mode reports a locked lock at 85 % battery with its last activity 30 minutes
            // ago, and sends no request.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { locked = true, batteryLevel = 85, lastActivity = DateTime.UtcNow.AddMinutes(-30).ToString("O"), ok = true, loggable = true });
        }

        try
        {
            // These URLs carry no query string; for nuki the device resource itself is read, e.g.
            // ".../smartlock/7".
            var url = lockBrand switch
            {
                "nuki" => $"{apiEndpoint.TrimEnd('/')}/smartlock/{lockId}",
                "yale" => $"{apiEndpoint.TrimEnd('/')}/locks/{lockId}/status",
                "aqara" => $"{apiEndpoint.TrimEnd('/')}/devices/{lockId}/state",
                _ => $"{apiEndpoint.TrimEnd('/')}/locks/{lockId}/state",
            };

            var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + apiToken);

            using var http = HospitalityHttp.Create(15);
            using var resp = await http.SendAsync(req, ct);
            var responseBody = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                return FailHttp(node, resp.StatusCode, responseBody,
                    HttpUserMessage(resp.StatusCode, "check the lock state"));
            }

            var result = JsonSerializer.Deserialize<JsonElement>(responseBody);
            // A numeric state counts as locked only when it equals 1, and a string state only when
            // it is exactly "locked"; a missing state is treated as locked. A state of any other
            // JSON kind makes GetString throw, and the catch below handles it.
            var locked = result.TryGetProperty("state", out var state)
                ? (state.ValueKind == JsonValueKind.Number ? state.GetInt32() == 1 : state.GetString() == "locked")
                : true;

            // A batteryLevel that is not an int32 gives null. When batteryLevel is absent,
            // batteryCritical maps to a coarse 10 (true) or 80 (false), and when both are absent
            // the result is null.
            var batteryLevel = result.TryGetProperty("batteryLevel", out var battery)
                ? (battery.TryGetInt32(out var b) ? (int?)b : null)
                : result.TryGetProperty("batteryCritical", out var critical) ? (int?)(critical.GetBoolean() ? 10 : 80) : null;

            // lastActivity is passed through only as a string; a value of another JSON kind throws
            // and is reported through the catch.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new
                {
                    locked = locked,
                    batteryLevel = batteryLevel,
                    lastActivity = result.TryGetProperty("lastActivity", out var activity) ? activity.GetString() : (string?)null,
                    ok = true
                });
        }
        catch (Exception ex)
        {
            // Any failure while building, sending or parsing becomes this one Warning-level user
            // message.
            return FailUser(node, "Unable to check lock state. Check lock connection and settings.", ex, LogLevel.Warning);
        }
    }
}
