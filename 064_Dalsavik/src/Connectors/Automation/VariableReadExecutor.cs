/*
 * Reads a stored variable by key from the current workflow's scope or from the shared global
 * scope. It returns the value, the configured default when nothing is stored, and a flag saying
 * whether a stored value existed.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Persistence;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Automation;

public sealed class VariableReadExecutor(IVariableStore store) : CapabilityExecutor
{
    public override string ConnectorId  => "automation";
    public override string CapabilityId => "variableRead";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance   node,
        DeviceInstance device,
        ExecutionContext ctx,
        CancellationToken ct)
    {
        // The key is trimmed, so a key of only spaces counts as empty and fails below.
        string key          = node.Settings.GetValueOrDefault("key")?.ToString()?.Trim()          ?? string.Empty;
        string defaultValue = node.Settings.GetValueOrDefault("defaultValue")?.ToString()         ?? string.Empty;
        string scope        = node.Settings.GetValueOrDefault("scope")?.ToString()                ?? "workflow";

        // GLOBAL scope uses workflowId=0 which is always shared.
        int wfId = scope == "global" ? 0 : ctx.WorkflowId;

        if (string.IsNullOrEmpty(key))
        {
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "VariableRead: 'key' setting is required.");
        }

        string? value = await store.GetAsync(wfId, key, ct);
        // found is taken before the default is substituted, so a stored empty string counts as
        // found, while a missing key returns the default with found false.
        bool    found = value is not null;
        value ??= defaultValue;

        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
            new { value, found, key, scope });
    }
}
