/*
 * Turns a trigger's resolved input into the emailReceived step's output without reading mail
 * itself.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Gmail;

public sealed class GmailInboundEmailReceivedExecutor : CapabilityExecutor
{
    public override string ConnectorId => "gmailInbound";
    public override string CapabilityId => "emailReceived";

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance? device,
        ExecutionContext ctx,
        CancellationToken ct)
    {
        // A dry run returns an empty email object marked dryRun and skips resolving any input.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            return Task.FromResult(EmailExecutorHelpers.Ok(node, new { email = new { }, dryRun = true }));
        }

        var payload = base.ResolveInput(node, ctx);
        // A null payload fails the step rather than passing nothing downstream.
        if (payload == null)
        {
            return Task.FromResult(EmailExecutorHelpers.Fail(node, "Trigger payload is missing."));
        }

        return Task.FromResult(EmailExecutorHelpers.Ok(node, payload));
    }
}
