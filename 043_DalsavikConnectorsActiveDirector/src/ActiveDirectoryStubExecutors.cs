/*
 * Trigger executors for user and group change events pass an incoming payload through as the
 * step's output instead of querying the directory. The payload comes from ResolveInput on the base
 * CapabilityExecutor, which reads it from the node and the execution context.
 */
using System.Threading;
using System.Threading.Tasks;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.ActiveDirectory;

public sealed class ActiveDirectoryUserChangedExecutor : CapabilityExecutor
{
    public override string ConnectorId => "activeDirectory";
    public override string CapabilityId => "userChanged";

    public override Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance? device, ExecutionContext ctx, CancellationToken ct)
    {
        // Dry runs return an empty user object as a placeholder and never read the trigger
        // payload.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return Task.FromResult(ActiveDirectoryExecutorHelpers.Ok(node, new { user = new { }, dryRun = true }));

        var triggerInput = ResolveInput(node, ctx);
        // A null payload fails the step with a fixed message, and any other value is returned
        // unchanged as the output.
        return Task.FromResult(triggerInput is null
            ? ActiveDirectoryExecutorHelpers.Fail(node, "Trigger payload is missing.")
            : ActiveDirectoryExecutorHelpers.Ok(node, triggerInput));
    }
}

public sealed class ActiveDirectoryGroupChangedExecutor : CapabilityExecutor
{
    public override string ConnectorId => "activeDirectory";
    public override string CapabilityId => "groupChanged";

    public override Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance? device, ExecutionContext ctx, CancellationToken ct)
    {
        // This follows the same flow as the user trigger, with an empty group placeholder for dry
        // runs.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return Task.FromResult(ActiveDirectoryExecutorHelpers.Ok(node, new { group = new { }, dryRun = true }));

        var triggerInput = ResolveInput(node, ctx);
        return Task.FromResult(triggerInput is null
            ? ActiveDirectoryExecutorHelpers.Fail(node, "Trigger payload is missing.")
            : ActiveDirectoryExecutorHelpers.Ok(node, triggerInput));
    }
}
