namespace Dalsavik.Connector.Stripe;

/// <summary>
/// One Stripe-webhook-triggered workflow node we should listen for.
/// </summary>
/// <param name="NodeId">Canvas node id.</param>
/// <param name="WorkflowId">Owning workflow id.</param>
/// <param name="EventTypeFilter">
/// Optional Stripe event-type filter, e.g. <c>payment_intent.succeeded</c>.
/// </param>
public sealed class StripeTriggerNodeConfig
{
    public required string NodeId { get; init; }
    public required int WorkflowId { get; init; }

    /// <summary>
    /// The endpoint checks each inbound event's signature against this value.
    /// </summary>
    public required string WebhookSigningSecret { get; init; }

    /// <summary>
    /// A null value means no event type is given.
    /// </summary>
    public string? EventTypeFilter { get; init; }
}
