/*
 * Turns workflow steps into LDAP directory writes. Each executor pairs the "ldap" connector with
 * one capability ID and implements ExecuteAsync. Every executor follows the same path: merge node
 * and device settings, read and check its keys, return an Ok outcome flagged DryRun in dry-run
 * mode, and otherwise build a connection and make one LdapClient call. The call's Success flag
 * picks an Ok or Fail outcome, with a fixed fallback message when the client gives no error text.
 * Exceptions inside the try become Fail outcomes carrying their message, but settings reads sit
 * before the try, so anything they throw leaves ExecuteAsync uncaught.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using System.DirectoryServices.Protocols;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Ldap;

/// <summary>
/// Adds a new entry at entryDn with object classes from ParseObjectClasses and optional attributes;
/// a missing attributesJson is read as an empty string and handed to the parser.
/// </summary>
public sealed class LdapCreateUserExecutor : CapabilityExecutor
{
    public override string ConnectorId => "ldap";
    public override string CapabilityId => "createUser";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device,
        ExecutionContext ctx, CancellationToken ct)
    {
        // Every setting here, including the required entryDn, is read before the dry-run check, so
        // a dry run validates the same settings a real run would.
        var settings = LdapExecutorHelpers.MergeSettings(node, device);
        var entryDn = LdapExecutorHelpers.Require(settings, "entryDn");
        var attributes = LdapExecutorHelpers.ParseAttributesJson(LdapExecutorHelpers.Get(settings, "attributesJson", ""));
        var objectClasses = LdapExecutorHelpers.ParseObjectClasses(settings);
        // Returning here skips BuildConnection entirely, so a dry run never opens a connection,
        // and its output echoes the requested DN rather than one returned by the server.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return LdapExecutorHelpers.Ok(node, new { Succeeded = true, DistinguishedName = entryDn, DryRun = true });

        try
        {
            // The connection is built inside the try so that connection errors become a Fail
            // outcome instead of escaping as an exception.
            var conn = LdapExecutorHelpers.BuildConnection(settings);
            var result = await LdapClient.AddEntryAsync(conn, entryDn,
                objectClasses, attributes, ct).ConfigureAwait(false);
            // On success the reported DistinguishedName is the one the client returns, which the
            // dry-run branch cannot provide.
            return result.Success
                ? LdapExecutorHelpers.Ok(node, new { Succeeded = true, result.DistinguishedName })
                : LdapExecutorHelpers.Fail(node, result.Error ?? "Create user failed.");
        }
        catch (Exception ex) { return LdapExecutorHelpers.Fail(node, ex.Message); }
    }
}

/// <summary>
/// Changes attributes on an existing entry; unlike creation, attributesJson is required here and
/// must yield at least one attribute.
/// </summary>
public sealed class LdapUpdateUserExecutor : CapabilityExecutor
{
    public override string ConnectorId => "ldap";
    public override string CapabilityId => "updateUser";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device,
        ExecutionContext ctx, CancellationToken ct)
    {
        var settings = LdapExecutorHelpers.MergeSettings(node, device);
        var entryDn = LdapExecutorHelpers.Require(settings, "entryDn");
        var attributes = LdapExecutorHelpers.ParseAttributesJson(LdapExecutorHelpers.Require(settings, "attributesJson"));
        // This check runs before the dry-run branch, so an attribute set that parses to zero
        // entries fails in dry runs too, and no modify request with nothing to change is ever
        // sent.
        if (attributes.Count == 0)
            return LdapExecutorHelpers.Fail(node, "attributesJson must contain at least one attribute.");
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return LdapExecutorHelpers.Ok(node, new { Succeeded = true, DistinguishedName = entryDn, DryRun = true });

        try
        {
            var conn = LdapExecutorHelpers.BuildConnection(settings);
            var result = await LdapClient.UpdateEntryAsync(conn, entryDn, attributes, ct).ConfigureAwait(false);
            return result.Success
                ? LdapExecutorHelpers.Ok(node, new { Succeeded = true, result.DistinguishedName })
                : LdapExecutorHelpers.Fail(node, result.Error ?? "Update user failed.");
        }
        catch (Exception ex) { return LdapExecutorHelpers.Fail(node, ex.Message); }
    }
}

/// <summary>
/// Relocates an entry under newParentDn, optionally giving it a new RDN in the same call.
/// </summary>
public sealed class LdapMoveEntryExecutor : CapabilityExecutor
{
    public override string ConnectorId => "ldap";
    public override string CapabilityId => "moveEntry";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device,
        ExecutionContext ctx, CancellationToken ct)
    {
        var settings = LdapExecutorHelpers.MergeSettings(node, device);
        var entryDn = LdapExecutorHelpers.Require(settings, "entryDn");
        var newParent = LdapExecutorHelpers.Require(settings, "newParentDn");
        // newRdn is optional, defaults to an empty string, and is left out of the dry-run output.
        var newRdn = LdapExecutorHelpers.Get(settings, "newRdn", "");
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return LdapExecutorHelpers.Ok(node, new { Succeeded = true, OldDn = entryDn, NewParentDn = newParent, DryRun = true });

        try
        {
            var conn = LdapExecutorHelpers.BuildConnection(settings);
            // A blank or whitespace-only newRdn is passed as null, so " " and "" behave like an
            // absent setting; what null means is decided by MoveEntryAsync.
            var result = await LdapClient.MoveEntryAsync(conn, entryDn, newParent,
                string.IsNullOrWhiteSpace(newRdn) ? null : newRdn, ct).ConfigureAwait(false);
            return result.Success
                ? LdapExecutorHelpers.Ok(node, new { Succeeded = true })
                : LdapExecutorHelpers.Fail(node, result.Error ?? "Move entry failed.");
        }
        catch (Exception ex) { return LdapExecutorHelpers.Fail(node, ex.Message); }
    }
}

/// <summary>
/// Uses the same add path as user creation, but object classes come from a comma- or
/// semicolon-separated objectClasses setting that defaults to "top,groupOfNames".
/// </summary>
public sealed class LdapCreateGroupExecutor : CapabilityExecutor
{
    public override string ConnectorId => "ldap";
    public override string CapabilityId => "createGroup";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device,
        ExecutionContext ctx, CancellationToken ct)
    {
        var settings = LdapExecutorHelpers.MergeSettings(node, device);
        var entryDn = LdapExecutorHelpers.Require(settings, "entryDn");
        var attributes = LdapExecutorHelpers.ParseAttributesJson(LdapExecutorHelpers.Get(settings, "attributesJson", ""));
        // Splitting on both separators, trimming and dropping empty pieces turns "top;
        // groupOfNames," into ["top", "groupOfNames"]; a value of only separators or spaces yields
        // an empty array, which is passed on as is.
        var classes = LdapExecutorHelpers.Get(settings, "objectClasses", "top,groupOfNames")
            .Split(',', ';').Select(c => c.Trim()).Where(c => c.Length > 0).ToArray();
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return LdapExecutorHelpers.Ok(node, new { Succeeded = true, DistinguishedName = entryDn, DryRun = true });

        try
        {
            var conn = LdapExecutorHelpers.BuildConnection(settings);
            var result = await LdapClient.AddEntryAsync(conn, entryDn, classes, attributes, ct).ConfigureAwait(false);
            return result.Success
                ? LdapExecutorHelpers.Ok(node, new { Succeeded = true, result.DistinguishedName })
                : LdapExecutorHelpers.Fail(node, result.Error ?? "Create group failed.");
        }
        catch (Exception ex) { return LdapExecutorHelpers.Fail(node, ex.Message); }
    }
}

/// <summary>
/// Clears the lock by calling SetEntryLockedAsync with locked set to false; its settings and
/// defaults are identical to the disable executor, so changes to one list need the same change in
/// the other.
/// </summary>
public sealed class LdapEnableUserExecutor : CapabilityExecutor
{
    public override string ConnectorId => "ldap";
    public override string CapabilityId => "enableUser";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device,
        ExecutionContext ctx, CancellationToken ct)
    {
        var settings = LdapExecutorHelpers.MergeSettings(node, device);
        var entryDn = LdapExecutorHelpers.Require(settings, "entryDn");
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return LdapExecutorHelpers.Ok(node, new { Succeeded = true, DistinguishedName = entryDn, DryRun = true });

        try
        {
            var conn = LdapExecutorHelpers.BuildConnection(settings);
            // The lock settings are read inside the try and all have defaults, so missing keys
            // never fail here; how lockValue, unlockMode and unlockValue combine is decided by
            // SetEntryLockedAsync.
            var result = await LdapClient.SetEntryLockedAsync(conn, entryDn,
                LdapExecutorHelpers.Get(settings, "lockAttribute", "pwdAccountLockedTime"),
                locked: false,
                LdapExecutorHelpers.Get(settings, "lockValue", "000001010000Z"),
                LdapExecutorHelpers.Get(settings, "unlockMode", "Delete"),
                LdapExecutorHelpers.Get(settings, "unlockValue", ""), ct).ConfigureAwait(false);
            return result.Success
                ? LdapExecutorHelpers.Ok(node, new { Succeeded = true })
                : LdapExecutorHelpers.Fail(node, result.Error ?? "Enable user failed.");
        }
        catch (Exception ex) { return LdapExecutorHelpers.Fail(node, ex.Message); }
    }
}

/// <summary>
/// Sets the lock through the same SetEntryLockedAsync call as enabling, differing only in locked
/// being true and in the fallback message.
/// </summary>
public sealed class LdapDisableUserExecutor : CapabilityExecutor
{
    public override string ConnectorId => "ldap";
    public override string CapabilityId => "disableUser";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device,
        ExecutionContext ctx, CancellationToken ct)
    {
        var settings = LdapExecutorHelpers.MergeSettings(node, device);
        var entryDn = LdapExecutorHelpers.Require(settings, "entryDn");
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return LdapExecutorHelpers.Ok(node, new { Succeeded = true, DistinguishedName = entryDn, DryRun = true });

        try
        {
            var conn = LdapExecutorHelpers.BuildConnection(settings);
            // unlockMode and unlockValue are still read and passed here even though this call
            // locks rather than unlocks.
            var result = await LdapClient.SetEntryLockedAsync(conn, entryDn,
                LdapExecutorHelpers.Get(settings, "lockAttribute", "pwdAccountLockedTime"),
                locked: true,
                LdapExecutorHelpers.Get(settings, "lockValue", "000001010000Z"),
                LdapExecutorHelpers.Get(settings, "unlockMode", "Delete"),
                LdapExecutorHelpers.Get(settings, "unlockValue", ""), ct).ConfigureAwait(false);
            return result.Success
                ? LdapExecutorHelpers.Ok(node, new { Succeeded = true })
                : LdapExecutorHelpers.Fail(node, result.Error ?? "Disable user failed.");
        }
        catch (Exception ex) { return LdapExecutorHelpers.Fail(node, ex.Message); }
    }
}

/// <summary>
/// Adds memberDn to the group's membership attribute; both DNs are required and both are echoed in
/// dry-run output.
/// </summary>
public sealed class LdapAddUserToGroupExecutor : CapabilityExecutor
{
    public override string ConnectorId => "ldap";
    public override string CapabilityId => "addUserToGroup";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device,
        ExecutionContext ctx, CancellationToken ct)
    {
        var settings = LdapExecutorHelpers.MergeSettings(node, device);
        var groupDn = LdapExecutorHelpers.Require(settings, "groupDn");
        var memberDn = LdapExecutorHelpers.Require(settings, "memberDn");
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return LdapExecutorHelpers.Ok(node, new { Succeeded = true, GroupDn = groupDn, MemberDn = memberDn, DryRun = true });

        try
        {
            var conn = LdapExecutorHelpers.BuildConnection(settings);
            // The membership attribute defaults to "member" and can be overridden through the
            // merged node or device settings.
            var result = await LdapClient.ModifyGroupMemberAsync(conn, groupDn, memberDn,
                LdapExecutorHelpers.Get(settings, "memberAttribute", "member"),
                DirectoryAttributeOperation.Add, ct).ConfigureAwait(false);
            return result.Success
                ? LdapExecutorHelpers.Ok(node, new { Succeeded = true })
                : LdapExecutorHelpers.Fail(node, result.Error ?? "Add user to group failed.");
        }
        catch (Exception ex) { return LdapExecutorHelpers.Fail(node, ex.Message); }
    }
}

/// <summary>
/// Mirrors the add-member executor with identical settings and defaults, differing only in the
/// attribute operation and fallback message.
/// </summary>
public sealed class LdapRemoveUserFromGroupExecutor : CapabilityExecutor
{
    public override string ConnectorId => "ldap";
    public override string CapabilityId => "removeUserFromGroup";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device,
        ExecutionContext ctx, CancellationToken ct)
    {
        var settings = LdapExecutorHelpers.MergeSettings(node, device);
        var groupDn = LdapExecutorHelpers.Require(settings, "groupDn");
        var memberDn = LdapExecutorHelpers.Require(settings, "memberDn");
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return LdapExecutorHelpers.Ok(node, new { Succeeded = true, GroupDn = groupDn, MemberDn = memberDn, DryRun = true });

        try
        {
            var conn = LdapExecutorHelpers.BuildConnection(settings);
            // Passing Delete instead of Add is the only behavioural difference from the add
            // executor, so any change to the membership attribute handling must be made in both.
            var result = await LdapClient.ModifyGroupMemberAsync(conn, groupDn, memberDn,
                LdapExecutorHelpers.Get(settings, "memberAttribute", "member"),
                DirectoryAttributeOperation.Delete, ct).ConfigureAwait(false);
            return result.Success
                ? LdapExecutorHelpers.Ok(node, new { Succeeded = true })
                : LdapExecutorHelpers.Fail(node, result.Error ?? "Remove user from group failed.");
        }
        catch (Exception ex) { return LdapExecutorHelpers.Fail(node, ex.Message); }
    }
}
