/*
 * Creates an incident for a workflow node. A blank title fails the step at once, and urgency and
 * impact default to "2" when absent. Dry run returns a preview without touching the network. A
 * live run builds validated options, creates a client for this one call, posts the incident and
 * returns its sys_id. Both API and unexpected exceptions become failed outcomes through the shared
 * helper.
 */
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.ServiceNow;

public sealed class ServiceNowCreateIncidentExecutor : CapabilityExecutor
{
    public override string ConnectorId => "serviceNow";
    public override string CapabilityId => "createIncident";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        Dalsavik.Core.Engine.ExecutionContext ctx,
        CancellationToken ct)
    {
        var title = ServiceNowHttpHelper.GetSetting(node, "title");
        if (string.IsNullOrWhiteSpace(title))
            return ServiceNowHttpHelper.Fail(node, "title is required.");

        // Description has no fallback, so when it is absent GetSetting yields an empty string
        // rather than null.
        var request = new CreateIncidentRequest
        {
            Title = title,
            Description = ServiceNowHttpHelper.GetSetting(node, "description"),
            Urgency = ServiceNowHttpHelper.GetSetting(node, "urgency", "2"),
            Impact = ServiceNowHttpHelper.GetSetting(node, "impact", "2")
        };

        if (ctx.ExecutionMode == Dalsavik.Core.Engine.ExecutionMode.DryRun)
            return ServiceNowHttpHelper.DryRun(node, new { dryRun = true, title, ok = true });

        try
        {
            var options = ServiceNowHttpHelper.BuildOptions(node, device);
            // The client is created per execution and disposed when the try block ends. The
            // underlying shared handler survives because the helper builds its HttpClients with
            // disposeHandler set to false.
            using var client = ServiceNowHttpHelper.CreateClient(options);
            var sysId = await client.CreateIncidentAsync(request, ct).ConfigureAwait(false);
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { ok = true, sysId });
        }
        catch (ServiceNowApiException apiEx)
        {
            return ServiceNowHttpHelper.FailApi(this, node, apiEx);
        }
        catch (Exception ex)
        {
            // Bad settings surface here, because Validate and the Uri constructor throw
            // InvalidOperationException or FormatException; FailUnexpected reports their message
            // directly.
            return ServiceNowHttpHelper.FailUnexpected(this, node, ex);
        }
    }
}
