/*
 * Builds a notification step result without sending anything: the message setting is resolved
 * against the node's input and global variables, and the result carries the message, the severity
 * and, on request, the input as payload.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.Automation;

public sealed class NotificationExecutor : CapabilityExecutor
{
    public override string ConnectorId => "automation";
    public override string CapabilityId => "notification";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, global::Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var input = ResolveInput(node, ctx);
        var message = await ResolveSettingWithGlobalVariablesAsync(
            s.GetValueOrDefault("message")?.ToString(),
            input, ctx, ct) ?? "Notification";
        var severity = s.GetValueOrDefault("severity")?.ToString() ?? "info";
        // Only the exact text "true" turns this on; any other value, or none, leaves payload null
        // while _input still carries the input.
        var includeInput = s.GetValueOrDefault("includeInput")?.ToString() == "true";

        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
        {
            message,
            severity,
            payload = includeInput ? input : null,
            _input = input
        });
    }
}
