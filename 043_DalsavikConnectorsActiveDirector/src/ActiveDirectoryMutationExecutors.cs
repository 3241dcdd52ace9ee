/*
 * Turns four workflow steps into directory writes: creating a user, updating a user's attributes,
 * moving a user and creating a group. Each executor builds its settings from the node and optional
 * device, then derives or reads the target DN. In dry-run mode it returns an Ok payload echoing
 * that DN with dryRun set, before any connection is built. Otherwise it builds a connection, calls
 * the matching ActiveDirectoryClient method, and maps the modify result or any caught exception to
 * a StepOutcome.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.ActiveDirectory;

public sealed class ActiveDirectoryCreateUserExecutor : CapabilityExecutor
{
    public override string ConnectorId => "activeDirectory";
    public override string CapabilityId => "createUser";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance? device,
        ExecutionContext ctx, CancellationToken ct)
    {
        var settings = ActiveDirectoryExecutorHelpers.MergeSettings(node, device);
        // The DN is derived before the dry-run check, so the dry-run payload reports the same DN a
        // real run would use.
        var userDn = ActiveDirectoryExecutorHelpers.BuildUserDn(settings);

        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return ActiveDirectoryExecutorHelpers.Ok(node, new { success = true, userDn, dryRun = true });

        var conn = ActiveDirectoryExecutorHelpers.BuildConnection(settings);
        // A non-null string from the check is an error message and stops the step, while null lets
        // the create go ahead. The check runs after the dry-run return, so dry runs skip it, and
        // no other executor in this file performs it.
        var ldaps = ActiveDirectoryExecutorHelpers.ValidateLdapsForPasswordWrite(conn);
        if (ldaps is not null)
            return ActiveDirectoryExecutorHelpers.Fail(node, ldaps);

        try
        {
            // Required values are read inside the try, so anything Require throws becomes a Fail
            // outcome. The optional values default to empty strings.
            var r = await ActiveDirectoryClient.CreateUserAsync(
                conn,
                userDn,
                ActiveDirectoryExecutorHelpers.Require(settings, "sAMAccountName"),
                ActiveDirectoryExecutorHelpers.Require(settings, "password"),
                ActiveDirectoryExecutorHelpers.Get(settings, "userPrincipalName", ""),
                ActiveDirectoryExecutorHelpers.Get(settings, "displayName", ""),
                ActiveDirectoryExecutorHelpers.Get(settings, "mail", ""),
                ct).ConfigureAwait(false);

            // A failed result that has no error text of its own falls back to a fixed message.
            return r.Success
                ? ActiveDirectoryExecutorHelpers.Ok(node, new { success = true, userDn })
                : ActiveDirectoryExecutorHelpers.Fail(node, r.Error ?? "Create user failed.");
        }
        catch (Exception ex)
        {
            // Any exception, including a cancellation exception, is reported as a failed step that
            // carries only the exception message.
            return ActiveDirectoryExecutorHelpers.Fail(node, ex.Message);
        }
    }
}

public sealed class ActiveDirectoryUpdateUserExecutor : CapabilityExecutor
{
    public override string ConnectorId => "activeDirectory";
    public override string CapabilityId => "updateUser";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance? device,
        ExecutionContext ctx, CancellationToken ct)
    {
        var settings = ActiveDirectoryExecutorHelpers.MergeSettings(node, device);
        // These Require calls sit outside the try, so anything they throw propagates out of
        // ExecuteAsync instead of becoming a Fail outcome.
        var userDn = ActiveDirectoryExecutorHelpers.Require(settings, "userDn");
        var attrs = ActiveDirectoryExecutorHelpers.ParseAttributesJson(
            ActiveDirectoryExecutorHelpers.Require(settings, "attributesJson"));
        // This check comes before the dry-run branch, so an empty attribute set fails even in
        // dry-run mode.
        if (attrs.Count == 0)
            return ActiveDirectoryExecutorHelpers.Fail(node, "attributesJson must contain at least one attribute.");

        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return ActiveDirectoryExecutorHelpers.Ok(node, new { success = true, userDn, dryRun = true });

        try
        {
            var r = await ActiveDirectoryClient.UpdateUserAsync(
                ActiveDirectoryExecutorHelpers.BuildConnection(settings), userDn, attrs, ct).ConfigureAwait(false);

            return r.Success
                ? ActiveDirectoryExecutorHelpers.Ok(node, new { success = true, userDn })
                : ActiveDirectoryExecutorHelpers.Fail(node, r.Error ?? "Update user failed.");
        }
        catch (Exception ex)
        {
            return ActiveDirectoryExecutorHelpers.Fail(node, ex.Message);
        }
    }
}

public sealed class ActiveDirectoryMoveUserExecutor : CapabilityExecutor
{
    public override string ConnectorId => "activeDirectory";
    public override string CapabilityId => "moveUser";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance? device,
        ExecutionContext ctx, CancellationToken ct)
    {
        var settings = ActiveDirectoryExecutorHelpers.MergeSettings(node, device);
        var userDn = ActiveDirectoryExecutorHelpers.Require(settings, "userDn");
        var parent = ActiveDirectoryExecutorHelpers.Require(settings, "newParentDn");
        // An empty or whitespace newCn is later sent to the client as null rather than as a name.
        var newCn = ActiveDirectoryExecutorHelpers.Get(settings, "newCn", "");

        // The dry-run payload also echoes the target parent, but the real success payload carries
        // only the success flag.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return ActiveDirectoryExecutorHelpers.Ok(node, new { success = true, userDn, newParentDn = parent, dryRun = true });

        try
        {
            var r = await ActiveDirectoryClient.MoveUserAsync(
                ActiveDirectoryExecutorHelpers.BuildConnection(settings),
                userDn,
                parent,
                string.IsNullOrWhiteSpace(newCn) ? null : newCn,
                ct).ConfigureAwait(false);

            return r.Success
                ? ActiveDirectoryExecutorHelpers.Ok(node, new { success = true })
                : ActiveDirectoryExecutorHelpers.Fail(node, r.Error ?? "Move user failed.");
        }
        catch (Exception ex)
        {
            return ActiveDirectoryExecutorHelpers.Fail(node, ex.Message);
        }
    }
}

public sealed class ActiveDirectoryCreateGroupExecutor : CapabilityExecutor
{
    public override string ConnectorId => "activeDirectory";
    public override string CapabilityId => "createGroup";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance? device,
        ExecutionContext ctx, CancellationToken ct)
    {
        var settings = ActiveDirectoryExecutorHelpers.MergeSettings(node, device);
        var groupDn = ActiveDirectoryExecutorHelpers.BuildGroupDn(settings);
        // The default needs unchecked because 0x80000002 (2147483650) is above int.MaxValue. The
        // cast wraps it to -2147483646, and that value is sent unless settings supply a groupType.
        var groupType = ActiveDirectoryExecutorHelpers.GetInt(settings, "groupType", unchecked((int)0x80000002));

        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return ActiveDirectoryExecutorHelpers.Ok(node, new { success = true, groupDn, dryRun = true });

        try
        {
            var r = await ActiveDirectoryClient.CreateGroupAsync(
                ActiveDirectoryExecutorHelpers.BuildConnection(settings),
                groupDn,
                ActiveDirectoryExecutorHelpers.Get(settings, "description", ""),
                groupType,
                ct).ConfigureAwait(false);

            return r.Success
                ? ActiveDirectoryExecutorHelpers.Ok(node, new { success = true, groupDn })
                : ActiveDirectoryExecutorHelpers.Fail(node, r.Error ?? "Create group failed.");
        }
        catch (Exception ex)
        {
            return ActiveDirectoryExecutorHelpers.Fail(node, ex.Message);
        }
    }
}
