/*
 * Binds the connector's "chat" capability to MemoryVaultOperations.ChatAsync, running it through
 * the shared RunAsync context and outcome pipeline.
 */
using Dalsavik.Connectors.MemoryVault.Internal;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connectors.MemoryVault;

public sealed class MemoryVaultChatExecutor : MemoryVaultCapabilityExecutor
{
    public override string CapabilityId => "chat";

    public override Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, Core.Engine.ExecutionContext ctx, CancellationToken ct)
        => RunAsync(node, ctx, MemoryVaultOperations.ChatAsync, ct);
}
