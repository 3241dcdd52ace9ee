/*
 * Returns the trigger payload as the step result, failing the step when ResolveInput yields null.
 * Preview mode skips resolution and returns an empty entry marked preview.
 */
using System.Threading;
using System.Threading.Tasks;
using Dalsavik.Core.Connectors;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;
using ExecutionMode = Dalsavik.Core.Engine.ExecutionMode;

namespace Dalsavik.Connectors.Ldap;

public sealed class LdapEntryChangedExecutor : CapabilityExecutor
{
    public override string ConnectorId => "ldap";
    public override string CapabilityId => "entryChanged";

    public override Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        if (ctx.ExecutionMode == ExecutionMode.Preview)
            return Task.FromResult(LdapExecutorHelpers.Ok(node, new { entry = new { }, preview = true }));

        var input = ResolveInput(node, ctx);
        return Task.FromResult(input is null
            ? LdapExecutorHelpers.Fail(node, "Trigger payload is missing.")
            : LdapExecutorHelpers.Ok(node, input));
    }
}
