/*
 * Trigger step for received Yahoo mail that does not fetch mail itself. It returns whatever
 * ResolveInput yields for the node, or fails when that is null. In dry-run mode it returns a fixed
 * empty payload marked as triggered.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Yahoo;

public sealed class YahooInboundEmailReceivedExecutor : CapabilityExecutor
{
    public override string ConnectorId => "yahooInbound";
    public override string CapabilityId => "emailReceived";

    public override Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return Task.FromResult(EmailExecutorHelpers.Ok(node, new { payload = new { }, triggered = true }));

        var input = ResolveInput(node, ctx);
        // A null input becomes a failed step, and any other input is handed to Ok as the step
        // output.
        return Task.FromResult(input == null
            ? EmailExecutorHelpers.Fail(node, "Trigger payload is missing.")
            : EmailExecutorHelpers.Ok(node, input));
    }
}
