using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Triggers;

namespace Dalsavik.Connector.Stripe;

/// <summary>
/// Push trigger fired by <c>POST /webhooks/stripe</c>.
/// Routes one HTTP request to the listener of each workflow whose signing
/// secret verifies it.
/// </summary>
public sealed class StripeWebhookTrigger : ITrigger, IStripeWebhookDispatcher
{
    public string TypeId => "stripe.webhookEvent";
    public string Title => "Stripe Webhook";
    public string Icon => "💳";
    public string Color => "#635BFF";
    public string Description => "Fires when Stripe POSTs an event to /webhooks/stripe.";

    public IEnumerable<SettingDefinition> Properties =>
    [
        new SettingDefinition
        {
            Name = "webhookSigningSecret",
            Label = "Webhook Signing Secret",
            Type = "text",
            Required = true,
            IsSecret = true,
        },
        new SettingDefinition
        {
            Name = "eventTypeFilter",
            Label = "Event Type Filter",
            Type = "text",
            Required = false,
            Placeholder = "payment_intent.succeeded",
        },
    ];

    // Channel per active listener, keyed by the workflow id the
    // dispatcher routes on.
    private readonly Dictionary<string, Channel<StripeWebhookPayload>> _channels
        = new(StringComparer.Ordinal);
    /// <summary>
    /// This guards _channels, because Dispatch runs on request threads while listeners register and
    /// deregister.
    /// </summary>
    private readonly object _lock = new();

    public async IAsyncEnumerable<TriggerEvent> ListenAsync(
        Dictionary<string, object> config,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var signingSecret = config.GetValueOrDefault("webhookSigningSecret")?.ToString();
        if (string.IsNullOrWhiteSpace(signingSecret))
            throw new ArgumentException("stripe.webhookEvent requires 'webhookSigningSecret'.");

        var channel = Channel.CreateUnbounded<StripeWebhookPayload>();
        // The host adds the workflow id, so workflows that share a secret keep their own channels.
        // A second listener of the same workflow replaces the first one's channel. The first then
        // stops receiving events.
        var workflowId = config.GetValueOrDefault("workflowId")?.ToString() ?? "";
        lock (_lock) _channels[workflowId] = channel;

        try
        {
            // The channel is unbounded, so a slow consumer lets queued events grow without limit
            // instead of blocking Dispatch.
            await foreach (var payload in channel.Reader.ReadAllAsync(cancellationToken))
            {
                yield return new TriggerEvent { Payload = payload, TriggerTypeId = TypeId };
            }
        }
        finally
        {
            // This removes the key only while it still maps to this listener's channel, so a newer
            // listener of the same workflow keeps its entry.
            lock (_lock)
            {
                if (_channels.TryGetValue(workflowId, out var current) && current == channel)
                    _channels.Remove(workflowId);
            }
            // Completing the writer makes any TryWrite that raced the removal return false, so the
            // event is not left stranded.
            channel.Writer.TryComplete();
        }
    }

    public bool Dispatch(string workflowId, StripeWebhookPayload payload)
    {
        Channel<StripeWebhookPayload>? channel;
        // Only the lookup is locked. The write happens outside the lock because channel writes are
        // thread-safe.
        lock (_lock) _channels.TryGetValue(workflowId, out channel);
        return channel?.Writer.TryWrite(payload) ?? false;
    }
}
