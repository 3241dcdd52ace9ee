namespace Dalsavik.Connector.Stripe;

/// <summary>
/// Provides active trigger configurations from workflow definitions.
/// </summary>
public interface IStripeTriggerConfigProvider
{
    Task<IReadOnlyList<StripeTriggerNodeConfig>> GetActiveConfigurationsAsync(CancellationToken ct);
}

/// <summary>
/// Hands an inbound webhook to the live listener of the workflow whose
/// signing secret verified it.
/// </summary>
public interface IStripeWebhookDispatcher
{
    /// <summary>
    /// This returns false when no listener holds the workflow id or the channel is already completed,
    /// so the caller can tell that the event was not delivered.
    /// </summary>
    bool Dispatch(string workflowId, StripeWebhookPayload payload);
}
