/*
 * Runs the emailReceived trigger step by forwarding the trigger payload unchanged as the node's
 * output. Every branch finishes synchronously and is wrapped in Task.FromResult.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.ICloud;

/// <summary>Trigger pass-through — forwards the received-mail trigger payload.</summary>
public sealed class ICloudInboundEmailReceivedExecutor : CapabilityExecutor
{
    public override string ConnectorId => "iCloudInbound";

    public override string CapabilityId => "emailReceived";

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        ExecutionContext ctx,
        CancellationToken ct)
    {
        // A dry run returns an empty email object flagged _dryRun and never reads the input.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return Task.FromResult(EmailExecutorHelpers.Ok(node, new { email = new { }, _dryRun = true }));

        var trigger = ResolveInput(node, ctx);
        // A null payload fails the step rather than emitting empty output.
        if (trigger is null)
            return Task.FromResult(EmailExecutorHelpers.Fail(node, "Trigger payload is missing."));

        return Task.FromResult(EmailExecutorHelpers.Ok(node, trigger));
    }
}
