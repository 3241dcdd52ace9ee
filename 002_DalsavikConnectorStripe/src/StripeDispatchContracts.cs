namespace Dalsavik.Connector.Stripe;

/// <summary>
/// Provides active trigger configurations from workflow definitions.
/// </summary>
public interface IStripeTriggerConfigProvider
{
    Task<IReadOnlyList<StripeTriggerNodeConfig>> GetActiveConfigurationsAsync(CancellationToken ct);
}

/// <summary>
/// Hands an inbound webhook to the live listener whose signing secret
/// matches.
/// </summary>
public interface IStripeWebhookDispatcher
{
    /// <summary>
    /// This returns false when no listener holds the secret or the channel is already completed, so
    /// the caller can tell that the event was not delivered.
    /// </summary>
    bool Dispatch(string signingSecret, StripeWebhookPayload payload);
}
