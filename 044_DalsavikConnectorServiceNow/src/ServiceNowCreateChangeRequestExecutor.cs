/*
 * Creates a change request for a workflow node. It checks that a title is present and fills risk
 * and type with defaults "2" and "normal" when they are absent. In dry-run mode it returns early.
 * Otherwise it builds options from device and node settings, opens a client and returns the new
 * record's sys_id. Errors are turned into failed step outcomes by ServiceNowHttpHelper rather than
 * thrown.
 */
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.ServiceNow;

public sealed class ServiceNowCreateChangeRequestExecutor : CapabilityExecutor
{
    public override string ConnectorId => "serviceNow";
    public override string CapabilityId => "createChangeRequest";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        Dalsavik.Core.Engine.ExecutionContext ctx,
        CancellationToken ct)
    {
        var title = ServiceNowHttpHelper.GetSetting(node, "title");
        if (string.IsNullOrWhiteSpace(title))
            return ServiceNowHttpHelper.Fail(node, "title is required.");

        var request = new CreateChangeRequestRequest
        {
            Title = title,
            Description = ServiceNowHttpHelper.GetSetting(node, "description"),
            Risk = ServiceNowHttpHelper.GetSetting(node, "risk", "2"),
            Type = ServiceNowHttpHelper.GetSetting(node, "type", "normal")
        };

        // Dry run returns before BuildOptions, so missing credentials or a bad instance URL go
        // undetected. The blank-title check above still applies in this mode.
        if (ctx.ExecutionMode == Dalsavik.Core.Engine.ExecutionMode.DryRun)
            return ServiceNowHttpHelper.DryRun(node, new { dryRun = true, title, ok = true });

        try
        {
            var options = ServiceNowHttpHelper.BuildOptions(node, device);
            using var client = ServiceNowHttpHelper.CreateClient(options);
            var sysId = await client.CreateChangeRequestAsync(request, ct).ConfigureAwait(false);
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { ok = true, sysId });
        }
        catch (ServiceNowApiException apiEx)
        {
            // This catch must stay ahead of the general one; otherwise API errors would lose their
            // HTTP status mapping and response-body logging.
            return ServiceNowHttpHelper.FailApi(this, node, apiEx);
        }
        catch (Exception ex)
        {
            return ServiceNowHttpHelper.FailUnexpected(this, node, ex);
        }
    }
}
