/*
 * Builds Stripe trigger configurations from the bundle's workflows: one entry for each workflow
 * whose trigger type matches "stripe.webhookEvent" (ignoring case) and whose signing secret is
 * non-blank. The list is rebuilt on every call and returned as an already completed task, so the
 * cancellation token is never consulted.
 */
using Dalsavik.Connector.Stripe;

namespace Dalsavik.Runtime.Stripe;

/// <summary>
/// Reads the webhook signing secret directly from the workflow's <c>TriggerConfig</c>
/// embedded in the pre-compiled bundle.
/// </summary>
public sealed class ManifestStripeTriggerConfigProvider : IStripeTriggerConfigProvider
{
    private readonly RuntimeBundleManifest _bundle;

    public ManifestStripeTriggerConfigProvider(RuntimeBundleManifest bundle)
        => _bundle = bundle;

    public Task<IReadOnlyList<StripeTriggerNodeConfig>> GetActiveConfigurationsAsync(
        CancellationToken ct)
    {
        var configs = new List<StripeTriggerNodeConfig>();
        foreach (var wf in _bundle.Workflows)
        {
            if (!wf.TriggerTypeId.Equals("stripe.webhookEvent", StringComparison.OrdinalIgnoreCase))
                continue;

            var secret = wf.TriggerConfig.GetValueOrDefault("webhookSigningSecret")?.ToString() ?? "";
            // A workflow with a missing or whitespace-only secret gets no entry, so no signature
            // can ever match it.
            if (string.IsNullOrWhiteSpace(secret)) continue;

            // NodeId is the same fixed value for every entry; only WorkflowId tells the entries
            // apart. EventTypeFilter stays null when it is not configured.
            configs.Add(new StripeTriggerNodeConfig
            {
                NodeId               = "stripe-webhook-trigger",
                WorkflowId           = wf.WorkflowId,
                WebhookSigningSecret = secret,
                EventTypeFilter      = wf.TriggerConfig.GetValueOrDefault("eventTypeFilter")?.ToString(),
            });
        }
        return Task.FromResult<IReadOnlyList<StripeTriggerNodeConfig>>(configs);
    }
}
