/*
 * Runs the ServiceNow "addWorkNote" step. It reads sysId and workNotes from the node's settings
 * and fails the step if either is blank. In dry-run mode it reports success with no network call.
 * Otherwise it builds options from the node and device, opens a client and patches the incident,
 * then returns the record's sys_id. API errors and any other exception become failed outcomes
 * instead of escaping.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.ServiceNow;

/// <summary>
/// ServiceNow: add work note capability executor.
/// </summary>
public sealed class ServiceNowAddWorkNoteExecutor : CapabilityExecutor
{
    public override string ConnectorId => "serviceNow";
    public override string CapabilityId => "addWorkNote";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var sysId = ServiceNowHttpHelper.GetSetting(node, "sysId");
        var workNotes = ServiceNowHttpHelper.GetSetting(node, "workNotes");

        // Both checks run before the dry-run branch, so a dry run still fails on missing input.
        if (string.IsNullOrWhiteSpace(sysId))
            return ServiceNowHttpHelper.Fail(node, "sysId is required.");
        if (string.IsNullOrWhiteSpace(workNotes))
            return ServiceNowHttpHelper.Fail(node, "workNotes is required.");

        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return ServiceNowHttpHelper.DryRun(node, new { success = true, sysId, dryRun = true });

        try
        {
            var options = ServiceNowHttpHelper.BuildOptions(node, device);
            using var client = ServiceNowHttpHelper.CreateClient(options);
            // Both values passed the blank checks above, so the null-forgiving operators only
            // quiet the compiler.
            var record = await client.AddWorkNoteAsync(
                new AddWorkNoteRequest { SysId = sysId!, WorkNotes = workNotes! },
                ct).ConfigureAwait(false);

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { success = true, sysId = record.SysId });
        }
        catch (ServiceNowApiException ex)
        {
            // This catch must come before the general one. Subclasses such as
            // ServiceNowNotFoundException also land here.
            return ServiceNowHttpHelper.FailApi(this, node, ex);
        }
        catch (Exception ex)
        {
            return ServiceNowHttpHelper.FailUnexpected(this, node, ex);
        }
    }
}
