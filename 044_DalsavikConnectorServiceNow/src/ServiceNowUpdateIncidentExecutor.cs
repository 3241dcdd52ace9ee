/*
 * Checks the required sysId, turns blank optional settings into null and builds an incident update
 * request. In simulation it returns a dry-run result without calling the client. Otherwise it
 * sends the update through a client built from the node and device. API errors and other
 * exceptions are returned as failed outcomes instead of being thrown.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.ServiceNow;

public sealed class ServiceNowUpdateIncidentExecutor : CapabilityExecutor
{
    public override string ConnectorId => "serviceNow";
    public override string CapabilityId => "updateIncident";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        Core.Engine.ExecutionContext ctx,
        CancellationToken ct)
    {
        var sysId = ServiceNowHttpHelper.GetSetting(node, "sysId", null);
        // This check runs before the simulation branch, so a missing or blank sysId fails even in
        // a dry run.
        if (string.IsNullOrWhiteSpace(sysId))
        {
            return ServiceNowHttpHelper.Fail(node, "sysId is required.");
        }

        var request = new UpdateIncidentRequest
        {
            SysId = sysId,
            State = NullIfEmpty(ServiceNowHttpHelper.GetSetting(node, "state", null)),
            ShortDescription = NullIfEmpty(ServiceNowHttpHelper.GetSetting(node, "shortDescription", null)),
            Description = NullIfEmpty(ServiceNowHttpHelper.GetSetting(node, "description", null)),
            Urgency = NullIfEmpty(ServiceNowHttpHelper.GetSetting(node, "urgency", null)),
            Impact = NullIfEmpty(ServiceNowHttpHelper.GetSetting(node, "impact", null)),
        };

        if (ctx.ExecutionMode == ExecutionMode.Simulation)
        {
            return ServiceNowHttpHelper.DryRun(node, new { simulated = true, sysId = sysId, written = true });
        }

        try
        {
            using var client = ServiceNowHttpHelper.CreateClient(ServiceNowHttpHelper.BuildOptions(node, device));
            var updated = await client.UpdateIncidentAsync(request, ct).ConfigureAwait(false);
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                simulated = false,
                updatedSysId = updated.SysId,
                incidentNumber = updated.Number,
                state = updated.State,
            });
        }
        catch (ServiceNowApiException ex)
        {
            // This clause must stay above the general Exception clause, because C# rejects a catch
            // that an earlier, broader catch makes unreachable.
            return ServiceNowHttpHelper.FailApi(this, node, ex);
        }
        catch (Exception ex)
        {
            return ServiceNowHttpHelper.FailUnexpected(this, node, ex);
        }
    }

    /// <summary>
    /// A whitespace-only setting such as "  " becomes null, so the request carries either non-blank
    /// text or null, never blanks.
    /// </summary>
    private static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
