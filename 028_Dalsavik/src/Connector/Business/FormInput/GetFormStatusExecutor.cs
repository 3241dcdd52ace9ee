/*
 * Runs the getFormStatus capability. It takes the form id from the node settings, or from an
 * upstream JSON object when the setting is empty. In simulate mode it returns fixed sample values.
 * Otherwise it asks FormStore for the status and passes the store's result through unchanged,
 * failing when no form has that id.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Business.FormInput
{
    public sealed class GetFormStatusExecutor : CapabilityExecutor
    {
        public override string ConnectorId => "formInput";
        public override string CapabilityId => "getFormStatus";

        public override async Task<StepOutcome> ExecuteAsync(
            NodeInstance node, DeviceInstance? device, ExecutionContext ctx, CancellationToken ct)
        {
            var s = node.Settings;
            var formId = s.GetValueOrDefault("formId")?.ToString() ?? "";

            var input = ResolveInput(node, ctx);
            // The input is consulted only when the setting is empty, so a configured formId always
            // wins over the upstream one.
            if (input is JsonElement je && je.ValueKind == JsonValueKind.Object && string.IsNullOrEmpty(formId))
            {
                if (je.TryGetProperty("formId", out var fid)) formId = fid.GetString() ?? formId;
            }

            // The dry run returns before the id check, so it succeeds even with an empty formId.
            if (ctx.ExecutionMode == ExecutionMode.Simulate)
            {
                return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
                {
                    formId,
                    title = "Sample Form",
                    status = "open",
                    submissionCount = 5,
                    createdAt = DateTime.UtcNow.AddDays(-7).ToString("o"),
                    expiresAt = "",
                    ok = true,
                    _dryRun = true
                });
            }

            if (string.IsNullOrWhiteSpace(formId))
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Form ID is required.");

            try
            {
                var result = await FormStore.Instance.GetFormStatusAsync(formId);

                // A null result means the Forms table has no row with this id.
                if (result == null)
                    return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, $"Form not found: {formId}");

                // The store's object becomes the step output as is, including the definition
                // field.
                return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, result);
            }
            catch (Exception ex)
            {
                return FailUser(node, "Unable to get the form status. Check the form ID and try again.", ex);
            }
        }
    }
}
