using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using EngineCtx = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Prometheus;

/// <summary>
/// Executor for <c>prometheus.alertTrigger</c>.
/// When Alertmanager POSTs a webhook the ExecutionOrchestrator resumes the run
/// with <see cref="EngineCtx.TriggerPayload"/> containing the alert JSON.
///
/// Parsing strategy (in priority order):
/// 1. Native <see cref="PrometheusAlertPayload"/> — direct match (fastest path).
/// 2. JSON string or serialisable object that matches Alertmanager's
///    <c>{ "alerts": [{ "status": "firing", "labels": {...}, "annotations": {...}, ... }] }</c>
///    envelope — the most common format Alertmanager sends.
/// 3. Direct alert object <c>{ "alertname": "...", "status": "...", "labels": {...} }</c>
///    (some exporters/proxies unwrap the alerts array before forwarding).
///
/// Test mode: a synthetic payload is injected without any network activity.
///
/// No credentials needed — Alertmanager push-only model.
/// </summary>
public sealed class PrometheusAlertTriggerExecutor : CapabilityExecutor
{
    public override string ConnectorId => "prometheus";
    public override string CapabilityId => "alertTrigger";

    private static readonly ILogger _parseLog = Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;

    /// <summary>
    /// Never reports failure. Test data, a native record, a parsed JSON shape or else the raw
    /// payload are all returned as Ok.
    /// </summary>
    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, EngineCtx ctx, CancellationToken ct)
    {
        // Falls back to "/prom-alerts" only when the setting is missing or null. The value is
        // echoed in every output shape.
        var path = PrometheusHttpHelper.S(node, "path", "/prom-alerts");

        // Checked before the payload, so test runs ignore any TriggerPayload. The synthetic output
        // has the same fields as ToOutput plus isTest.
        if (ctx.ExecutionMode == ExecutionMode.Test)
        {
            return Task.FromResult(Ok(node, new
            {
                alertName   = "HighTemperature",
                status      = "firing",
                labels      = new { alertname = "HighTemperature", severity = "critical" },
                annotations = new { description = "Temperature exceeded threshold" },
                startsAt    = DateTimeOffset.UtcNow.ToString("O"),
                endsAt      = "",
                path,
                isTest      = true
            }));
        }

        // ── 1. Native record (fastest) ────────────────────────────────────────
        if (ctx.TriggerPayload is PrometheusAlertPayload native)
            return Task.FromResult(Ok(node, ToOutput(native, path)));

        // ── 2 & 3. JSON parsing (handles all Alertmanager wire formats) ───────
        if (TryParseAlertmanagerPayload(ctx.TriggerPayload, out var parsed))
            return Task.FromResult(Ok(node, ToOutput(parsed!, path)));

        // Unknown shape — pass raw so subsequent nodes can still read it
        return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, ctx.TriggerPayload));
    }

    /// <summary>
    /// Attempts to parse any known Alertmanager payload shape into a
    /// <see cref="PrometheusAlertPayload"/>.
    ///
    /// Priority:
    /// 1. Top-level "alerts" array  — standard Alertmanager webhook POST body.
    ///    Takes the first alert of the array.
    /// 2. Top-level "alertname" or "labels" key — direct alert object (proxy/unwrapped).
    ///    (CancellationToken is not needed here — we're parsing an already-received payload.)
    /// </summary>
    internal static bool TryParseAlertmanagerPayload(object? payload, out PrometheusAlertPayload? alert)
    {
        alert = null;
        if (payload is null) return false;

        try
        {
            // A string is taken as JSON text, and any other object, including a JsonElement, is
            // serialised and read back so both go through one parser. Text that is not JSON throws
            // JsonException and the method returns false, which leaves ExecuteAsync passing the
            // raw payload on.
            var json = payload is string text ? text : JsonSerializer.Serialize(payload);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // ── 1. Standard Alertmanager envelope: { "alerts": [...] } ──────
            if (root.TryGetProperty("alerts", out var alertsArr)
                && alertsArr.ValueKind == JsonValueKind.Array
                && alertsArr.GetArrayLength() > 0)
            {
                // Only the first alert is used. Any further alerts in a grouped webhook are
                // dropped.
                JsonElement el;
                try
                {
                    el = alertsArr[0];
                }
                catch (Exception ex)
                {
                    _parseLog.LogWarning(ex,
                        "[prometheus.alertTrigger] Alerts array exists but first element is invalid — ignoring payload.");
                    alert = null;
                    return false;
                }

                // Holds the alert name: labels.alertname first, then a root alertname, else
                // "unknown".
                var name        = GetLabel(el, "alertname") ?? "unknown";
                // A missing or null status counts as "firing". Missing or null times become empty
                // strings.
                var status      = el.TryGetProperty("status", out var s) ? s.GetString() ?? "firing" : "firing";
                var labelsObj   = JsonObject(el, "labels");
                var annotsObj   = JsonObject(el, "annotations");
                var startsAt    = el.TryGetProperty("startsAt", out var st) ? st.GetString() ?? "" : "";
                var endsAt      = el.TryGetProperty("endsAt",   out var et) ? et.GetString() ?? "" : "";

                alert = new PrometheusAlertPayload(name, status, labelsObj, annotsObj, startsAt, endsAt);
                return true;
            }

            // ── 2. Direct alert object: { "alertname": "...", "status": "...", ... } ──
            if (root.TryGetProperty("alertname", out _) || root.TryGetProperty("labels", out _))
            {
                // Reached when "alerts" is absent, not an array or empty. An envelope with an
                // empty array and no root alertname or labels returns false.
                var name        = GetLabel(root, "alertname") ?? "unknown";
                var status      = root.TryGetProperty("status", out var s) ? s.GetString() ?? "firing" : "firing";
                var labelsObj   = JsonObject(root, "labels");
                var annotsObj   = JsonObject(root, "annotations");
                var startsAt    = root.TryGetProperty("startsAt", out var st) ? st.GetString() ?? "" : "";
                var endsAt      = root.TryGetProperty("endsAt",   out var et) ? et.GetString() ?? "" : "";

                alert = new PrometheusAlertPayload(name, status, labelsObj, annotsObj, startsAt, endsAt);
                return true;
            }
        }
        catch (JsonException ex)
        {
            _parseLog.LogDebug(ex, "[prometheus.alertTrigger] Alertmanager payload parse failed.");
        }

        return false;
    }

    /// <summary>Get a string value from either the "labels" sub-object or the root.</summary>
    private static string? GetLabel(JsonElement el, string name)
    {
        // The labels object wins over the root, e.g. {"alertname":"A","labels":{"alertname":"B"}}
        // gives "B".
        if (el.TryGetProperty("labels", out var labels) && labels.TryGetProperty(name, out var v))
            return v.GetString();
        if (el.TryGetProperty(name, out var direct))
            return direct.GetString();
        return null;
    }

    private static object? JsonObject(JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var obj)) return null;
        // Copied out through the raw text because elements of a JsonDocument are invalid once it
        // is disposed, which happens when TryParseAlertmanagerPayload returns. A missing property
        // gives null.
        return JsonSerializer.Deserialize<object>(obj.GetRawText());
    }

    /// <summary>
    /// Field names follow the alertTrigger OutputsSchema, with path added.
    /// </summary>
    private static object ToOutput(PrometheusAlertPayload alert, string path) => new
    {
        alertName   = alert.AlertName,
        status      = alert.Status,
        labels      = alert.Labels,
        annotations = alert.Annotations,
        startsAt    = alert.StartsAt,
        endsAt      = alert.EndsAt,
        path
    };

    private static StepOutcome Ok(NodeInstance n, object output)
        => StepOutcome.Ok(n.NodeId, n.NodeType, n.Label, output);
}
