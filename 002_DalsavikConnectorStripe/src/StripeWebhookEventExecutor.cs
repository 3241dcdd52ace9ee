using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Stripe;

/// <summary>
/// Terminal output for the <c>webhookEvent</c> capability.
///
/// Downstream nodes see exactly the received event, nothing else: the payload
/// the trigger deposited is handed straight to the outcome.
/// </summary>
public sealed class StripeWebhookEventExecutor : CapabilityExecutor
{
    public override string ConnectorId => "stripe";
    public override string CapabilityId => "webhookEvent";

    /// <summary>
    /// Dry runs never read the trigger payload. Any other payload type is passed through untouched,
    /// and only a StripeWebhookPayload is reshaped.
    /// </summary>
    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        // Dry run: a representative event shape so downstream nodes still
        // resolve their expressions.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new
                {
                    eventType = "payment_intent.succeeded",
                    eventId   = "evt_dry_run",
                    eventData = (object?)null,
                    liveMode  = false,
                    receivedAt = DateTimeOffset.UtcNow.ToString("O"),
                    dryRun     = true,
                }));

        // The pattern match also fails on a null payload, so null reaches the outcome as is.
        if (ctx.TriggerPayload is not StripeWebhookPayload payload)
            // Invoked without a trigger payload (tests, replays): surface
            // whatever was deposited rather than throwing.
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, ctx.TriggerPayload));

        // The field names here must match the dry-run sample, or expressions that resolve in a dry
        // run break on live events.
        return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
        {
            eventType  = payload.EventType,
            eventId    = payload.EventId,
            eventData  = payload.EventData,
            liveMode   = payload.LiveMode,
            receivedAt = payload.ReceivedAt,
        }));
    }
}
