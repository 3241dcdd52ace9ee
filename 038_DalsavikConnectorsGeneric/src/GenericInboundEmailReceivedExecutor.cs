/*
 * Executor for the emailReceived trigger. It contacts no mail server and only forwards the input
 * the engine resolved for the node as the step output. A null input fails the step with a fixed
 * message.
 */
#nullable enable
using System.Threading;
using System.Threading.Tasks;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Generic
{
    /// <summary>Cloud trigger — passes through the matched email payload.</summary>
    public sealed class GenericInboundEmailReceivedExecutor : CapabilityExecutor
    {
        public override string ConnectorId => "genericInbound";
        public override string CapabilityId => "emailReceived";

        public override Task<StepOutcome> ExecuteAsync(
            NodeInstance node,
            DeviceInstance device,
            ExecutionContext ctx,
            CancellationToken ct)
        {
            // Checked before resolving input, so a dry run succeeds with a placeholder empty email
            // even when no payload exists.
            if (ctx.ExecutionMode == ExecutionMode.DryRun)
                return Task.FromResult(EmailExecutorHelpers.Ok(node, new { email = new { }, triggered = true }));

            var trigger = ResolveInput(node, ctx);
            return Task.FromResult(trigger is null
                ? EmailExecutorHelpers.Fail(node, "Trigger payload is missing.")
                : EmailExecutorHelpers.Ok(node, trigger));
        }
    }
}
