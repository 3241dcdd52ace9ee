namespace Dalsavik.Connector.Stripe;

/// <summary>
/// The minimal event shape the trigger hands to node execution.
/// </summary>
public sealed record StripeWebhookPayload(
    string EventType,
    string EventId,
    object? EventData,
    bool LiveMode,
    string ReceivedAt);
