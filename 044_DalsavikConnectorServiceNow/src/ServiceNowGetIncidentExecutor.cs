/*
 * Looks up one incident either by a raw sysparm_query or by its number. The query wins when both
 * are set, matching the "overrides number" label in the connector definition. The step succeeds
 * with found = false when nothing matches, so a missing incident is not treated as a failure.
 * Client setup, dry-run handling and error conversion follow the same path as the other ServiceNow
 * executors.
 */
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.ServiceNow;

public sealed class ServiceNowGetIncidentExecutor : CapabilityExecutor
{
    public override string ConnectorId => "serviceNow";
    public override string CapabilityId => "getIncident";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        Dalsavik.Core.Engine.ExecutionContext ctx,
        CancellationToken ct)
    {
        var sysparmQuery = ServiceNowHttpHelper.GetSetting(node, "sysparmQuery");
        var incidentNumber = ServiceNowHttpHelper.GetSetting(node, "incidentNumber");
        // At least one lookup key is required. Values of only whitespace count as absent, so "  "
        // in both fields fails here.
        if (string.IsNullOrWhiteSpace(sysparmQuery) && string.IsNullOrWhiteSpace(incidentNumber))
            return ServiceNowHttpHelper.Fail(node, "incidentNumber or sysparmQuery is required.");

        if (ctx.ExecutionMode == Dalsavik.Core.Engine.ExecutionMode.DryRun)
        {
            // The preview reports only incidentNumber, even when sysparmQuery is the value a live
            // run would use.
            return ServiceNowHttpHelper.DryRun(node, new
            {
                dryRun = true,
                incidentNumber,
                ok = true
            });
        }

        try
        {
            var options = ServiceNowHttpHelper.BuildOptions(node, device);
            using var client = ServiceNowHttpHelper.CreateClient(options);
            ServiceNowRecord? record;
            // The query is checked first, so a node with both values set never looks up by number.
            // When the query is blank, the earlier guard ensures incidentNumber is not blank,
            // which is why the null-forgiving operator below holds.
            if (!string.IsNullOrWhiteSpace(sysparmQuery))
                record = await client.GetIncidentByQueryAsync(sysparmQuery, ct).ConfigureAwait(false);
            else
                record = await client.GetIncidentByNumberAsync(incidentNumber!, ct).ConfigureAwait(false);

            // A null record yields a successful outcome carrying only found; callers must check
            // found before reading sysId, number or state.
            if (record is null)
                return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { found = false });

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                found = true,
                sysId = record.SysId,
                number = record.Number,
                shortDescription = record.ShortDescription,
                state = record.State
            });
        }
        catch (ServiceNowApiException apiEx)
        {
            return ServiceNowHttpHelper.FailApi(this, node, apiEx);
        }
        catch (Exception ex)
        {
            return ServiceNowHttpHelper.FailUnexpected(this, node, ex);
        }
    }
}
