/*
 * Verifies a Stripe webhook and exposes its event fields to the workflow. After three required
 * settings are checked, the raw body is encoded as UTF-8 and checked by StripeSignatureValidator
 * against the signature header, the secret and the timestamp tolerance. The body is parsed only if
 * that check passes. Nothing is awaited, so every result is wrapped with Task.FromResult through
 * the Ok and Fail helpers.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Dalsavik.Connector.Stripe;

public sealed class StripeParseWebhookExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "stripe";
    public override string CapabilityId => "parseWebhook";

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var secret    = S(node, "webhookSigningSecret");
        var rawBody   = S(node, "rawBody");
        var sigHeader = S(node, "stripeSignature");
        // Falls back to 300 seconds when the setting is missing or is not an integer.
        var tolerance = I(node, "toleranceSeconds", 300);

        if (string.IsNullOrWhiteSpace(secret))    return Fail(node, "Webhook Signing Secret is required.");
        if (string.IsNullOrWhiteSpace(rawBody))   return Fail(node, "Raw Body is required. Map it from {{trigger.rawBody}} or equivalent.");
        if (string.IsNullOrWhiteSpace(sigHeader)) return Fail(node, "Stripe-Signature header value is required.");

        // A dry run skips signature checking entirely and returns a fixed sample event.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return Ok(node, new { valid = true, eventType = "payment_intent.succeeded", eventId = "evt_dry_run", eventData = (object?)null, liveMode = false, receivedAt = DateTimeOffset.UtcNow.ToString("O"), dryRun = true });

        var isValid = StripeSignatureValidator.IsValid(Encoding.UTF8.GetBytes(rawBody), sigHeader, secret, tolerance);

        // An invalid signature is not a step failure. The step succeeds with valid = false and
        // null event fields, so the workflow can branch on it.
        if (!isValid)
            return Ok(node, new { valid = false, eventType = (string?)null, eventId = (string?)null, eventData = (object?)null, liveMode = false, receivedAt = DateTimeOffset.UtcNow.ToString("O") });

        // The body is parsed only after the signature passes. A null result fails the step, so
        // invalid JSON with a valid signature still stops the workflow.
        var payload = StripeSignatureValidator.ParseEventBody(rawBody);
        if (payload is null)
            return Fail(node, "Webhook body is not valid JSON.");

        return Ok(node, new
        {
            valid      = true,
            eventType  = payload.EventType,
            eventId    = payload.EventId,
            eventData  = payload.EventData,
            liveMode   = payload.LiveMode,
            receivedAt = payload.ReceivedAt,
        });
    }

    private static Task<StepOutcome> Ok(NodeInstance n, object output) =>
        Task.FromResult(StepOutcome.Ok(n.NodeId, n.NodeType, n.Label, output));

    private static Task<StepOutcome> Fail(NodeInstance n, string msg) =>
        Task.FromResult(StepOutcome.Fail(n.NodeId, n.NodeType, n.Label, msg));

    private static string S(NodeInstance n, string k, string fb = "") =>
        n.Settings.GetValueOrDefault(k)?.ToString()?.Trim() ?? fb;

    /// <summary>
    /// Any value that int.TryParse rejects, including a missing key, yields fb.
    /// </summary>
    private static int I(NodeInstance n, string k, int fb) =>
        int.TryParse(n.Settings.GetValueOrDefault(k)?.ToString(), out var v) ? v : fb;
}
