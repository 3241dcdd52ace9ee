/*
 * Implements each Active Directory capability as its own executor class, all with ConnectorId
 * "activeDirectory" and a distinct CapabilityId. Every ExecuteAsync follows the same path. It
 * merges device configuration with node settings and returns a fixed payload tagged dryRun when
 * the context is in DryRun mode. Otherwise it builds connection options, calls
 * ActiveDirectoryClient, and wraps the result with the helpers' Ok or Fail. An exception raised
 * inside the try block, including a Require failure for a missing setting, becomes a Fail outcome
 * carrying the exception message. No state is kept between calls, and each run builds new
 * connection options.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.ActiveDirectory;

// ── Connection test ───────────────────────────────────────────────────────

public sealed class ActiveDirectoryTestConnectionExecutor : CapabilityExecutor
{
    public override string ConnectorId => "activeDirectory";
    public override string CapabilityId => "testConnection";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var settings = ActiveDirectoryExecutorHelpers.MergeSettings(node, device);
        // Dry run returns before BuildConnection, so a missing host or bind setting does not fail
        // it, and nothing contacts the server.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return ActiveDirectoryExecutorHelpers.Ok(node, new { success = true, dryRun = true });

        try
        {
            var connection = ActiveDirectoryExecutorHelpers.BuildConnection(settings);
            // Success here means only that TestConnectionAsync completed without throwing; any
            // exception it raises becomes a Fail with that exception's message.
            await ActiveDirectoryClient.TestConnectionAsync(connection, ct).ConfigureAwait(false);
            return ActiveDirectoryExecutorHelpers.Ok(node, new { success = true });
        }
        catch (Exception ex)
        {
            return ActiveDirectoryExecutorHelpers.Fail(node, ex.Message);
        }
    }
}

// ── Search users ──────────────────────────────────────────────────────────

public sealed class ActiveDirectorySearchUsersExecutor : CapabilityExecutor
{
    public override string ConnectorId => "activeDirectory";
    public override string CapabilityId => "searchUsers";

	public override async Task<StepOutcome> ExecuteAsync(
		NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
	{
		var settings = ActiveDirectoryExecutorHelpers.MergeSettings(node, device);
		// The fallback applies only when ldapFilter is absent or null; an ldapFilter set to an
		// empty string is passed on unchanged.
		var filter = ActiveDirectoryExecutorHelpers.Get(settings, "ldapFilter",
			"(&(objectCategory=person)(objectClass=user))");

		if (ctx.ExecutionMode == ExecutionMode.DryRun)
			return ActiveDirectoryExecutorHelpers.Ok(node, new { searchResultCount = 0, found = Array.Empty<object>(), dryRun = true });

		try
		{
            var connection = ActiveDirectoryExecutorHelpers.BuildConnection(settings);
            // A non-blank searchBase wins over baseDn; if both are blank, this throws inside the
            // try and becomes a Fail.
            var searchBase = ActiveDirectoryExecutorHelpers.ResolveSearchBase(settings);
            var attributes = ActiveDirectoryExecutorHelpers.ParseAttributes(settings);
            // A missing or non-numeric maxResults falls back to 50, so "abc" gives 50 and "10"
            // gives 10.
            var maxResults = ActiveDirectoryExecutorHelpers.GetInt(settings, "maxResults", 50);

            var result = await ActiveDirectoryClient.SearchAsync(
                connection, searchBase, filter, attributes, maxResults, ct).ConfigureAwait(false);

            return ActiveDirectoryExecutorHelpers.Ok(node,
	            ActiveDirectoryExecutorHelpers.ToSearchOutput(result));
		}
		catch (Exception ex)
		{
			return ActiveDirectoryExecutorHelpers.Fail(node, ex.Message);
		}
	}
}

// ── Get user ──────────────────────────────────────────────────────────────

public sealed class ActiveDirectoryGetUserExecutor : CapabilityExecutor
{
    public override string ConnectorId => "activeDirectory";
    public override string CapabilityId => "getUser";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var settings = ActiveDirectoryExecutorHelpers.MergeSettings(node, device);
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return ActiveDirectoryExecutorHelpers.Ok(node, new { found = false, dryRun = true });

        try
        {
            var connection = ActiveDirectoryExecutorHelpers.BuildConnection(settings);
            // userDn is only required past the dry-run check, so a dry run succeeds without it.
            var userDn = ActiveDirectoryExecutorHelpers.Require(settings, "userDn");
            var attributes = ActiveDirectoryExecutorHelpers.ParseAttributes(settings);

            // A null entry is reported as found=false with user=null inside an Ok outcome, not as
            // a failure.
            var entry = await ActiveDirectoryClient.GetEntryAsync(connection, userDn, attributes, ct).ConfigureAwait(false);
	        return ActiveDirectoryExecutorHelpers.Ok(node, new
	        {
		        found = entry is not null,
		        user = entry is null ? null : ActiveDirectoryExecutorHelpers.ToEntryOutput(entry)
	        });
        }
        catch (Exception ex)
        {
            return ActiveDirectoryExecutorHelpers.Fail(node, ex.Message);
        }
    }
}

// ── Search groups ─────────────────────────────────────────────────────────

public sealed class ActiveDirectorySearchGroupsExecutor : CapabilityExecutor
{
    public override string ConnectorId => "activeDirectory";
    public override string CapabilityId => "searchGroups";

	public override async Task<StepOutcome> ExecuteAsync(
		NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
	{
		var settings = ActiveDirectoryExecutorHelpers.MergeSettings(node, device);
		// As with user search, an empty-string ldapFilter replaces this default rather than
		// falling back to it.
		var filter = ActiveDirectoryExecutorHelpers.Get(settings, "ldapFilter", "(objectClass=group)");

		if (ctx.ExecutionMode == ExecutionMode.DryRun)
			return ActiveDirectoryExecutorHelpers.Ok(node, new { searchResultCount = 0, found = Array.Empty<object>(), dryRun = true });

		try
		{
            var connection = ActiveDirectoryExecutorHelpers.BuildConnection(settings);
            var searchBase = ActiveDirectoryExecutorHelpers.ResolveSearchBase(settings);
            var attributes = ActiveDirectoryExecutorHelpers.ParseAttributes(settings);
            var maxResults = ActiveDirectoryExecutorHelpers.GetInt(settings, "maxResults", 50);

            var result = await ActiveDirectoryClient.SearchAsync(
                connection, searchBase, filter, attributes, maxResults, ct).ConfigureAwait(false);

            return ActiveDirectoryExecutorHelpers.Ok(node,
	            ActiveDirectoryExecutorHelpers.ToSearchOutput(result));
		}
		catch (Exception ex)
		{
			return ActiveDirectoryExecutorHelpers.Fail(node, ex.Message);
		}
	}
}

// ── Get group members ─────────────────────────────────────────────────────

public sealed class ActiveDirectoryGetGroupMembersExecutor : CapabilityExecutor
{
    public override string ConnectorId => "activeDirectory";
    public override string CapabilityId => "getGroupMembers";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var settings = ActiveDirectoryExecutorHelpers.MergeSettings(node, device);
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return ActiveDirectoryExecutorHelpers.Ok(node, new { memberCount = 0, members = Array.Empty<object>(), dryRun = true });

        try
        {
            var connection = ActiveDirectoryExecutorHelpers.BuildConnection(settings);
            var groupDn = ActiveDirectoryExecutorHelpers.Require(settings, "groupDn");

            // Only the member attribute is requested, because this executor uses nothing else from
            // the entry.
            var entry = await ActiveDirectoryClient.GetEntryAsync(
                connection, groupDn, ["member"], ct).ConfigureAwait(false);

            // A missing group and a group with no member attribute both give the same empty,
            // successful payload.
            if (entry is null || !entry.Attributes.TryGetValue("member", out var members))
                return ActiveDirectoryExecutorHelpers.Ok(node, new { memberCount = 0, members = Array.Empty<object>() });

	        // Each member value is wrapped as an object with distinguishedName; a group with three
	        // member values gives memberCount 3.
	        var list = members.Select(m => new { distinguishedName = m }).ToArray();
	        return ActiveDirectoryExecutorHelpers.Ok(node, new { memberCount = list.Length, members = list });
        }
        catch (Exception ex)
        {
            return ActiveDirectoryExecutorHelpers.Fail(node, ex.Message);
        }
    }
}

// ── Authenticate user ─────────────────────────────────────────────────────

public sealed class ActiveDirectoryAuthenticateUserExecutor : CapabilityExecutor
{
    public override string ConnectorId => "activeDirectory";
    public override string CapabilityId => "authenticateUser";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var settings = ActiveDirectoryExecutorHelpers.MergeSettings(node, device);
        // Dry run reports authenticated=true without checking any credentials.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return ActiveDirectoryExecutorHelpers.Ok(node, new { authenticated = true, dryRun = true });

        try
        {
            var connection = ActiveDirectoryExecutorHelpers.BuildConnection(settings);
            var username = ActiveDirectoryExecutorHelpers.Require(settings, "userIdentity");
            var password = ActiveDirectoryExecutorHelpers.Require(settings, "userPassword");

            // Rejected credentials come back in the result rather than as an exception, so they
            // are returned as authenticated=false with the client's error inside an Ok outcome.
            var result = await ActiveDirectoryClient.AuthenticateAsync(
                connection, username, password, ct).ConfigureAwait(false);

            return ActiveDirectoryExecutorHelpers.Ok(node, new
            {
                authenticated = result.Authenticated,
                error = result.Error
            });
        }
        catch (Exception ex)
        {
            return ActiveDirectoryExecutorHelpers.Fail(node, ex.Message);
        }
    }
}

// ── Enable / disable user ─────────────────────────────────────────────────

public sealed class ActiveDirectoryEnableUserExecutor : CapabilityExecutor
{
    public override string ConnectorId => "activeDirectory";
    public override string CapabilityId => "enableUser";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var settings = ActiveDirectoryExecutorHelpers.MergeSettings(node, device);
        // Require runs before the dry-run check and outside the try. A missing userDn therefore
        // throws out of ExecuteAsync instead of becoming a Fail, in dry run as well.
        var userDn = ActiveDirectoryExecutorHelpers.Require(settings, "userDn");
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return ActiveDirectoryExecutorHelpers.Ok(node, new { success = true, userDn, dryRun = true });

        try
        {
            var connection = ActiveDirectoryExecutorHelpers.BuildConnection(settings);
            var result = await ActiveDirectoryClient.SetUserEnabledAsync(connection, userDn, true, ct).ConfigureAwait(false);
            // A failure reported by the client becomes a Fail with its Error, or with the fixed
            // message when Error is null.
            return result.Success
                ? ActiveDirectoryExecutorHelpers.Ok(node, new { success = true })
                : ActiveDirectoryExecutorHelpers.Fail(node, result.Error ?? "Enable user failed.");
        }
        catch (Exception ex)
        {
            return ActiveDirectoryExecutorHelpers.Fail(node, ex.Message);
        }
    }
}

/// <summary>
/// Mirrors the enable executor, passing false to SetUserEnabledAsync. A missing userDn throws
/// before the try in the same way.
/// </summary>
public sealed class ActiveDirectoryDisableUserExecutor : CapabilityExecutor
{
    public override string ConnectorId => "activeDirectory";
    public override string CapabilityId => "disableUser";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var settings = ActiveDirectoryExecutorHelpers.MergeSettings(node, device);
        var userDn = ActiveDirectoryExecutorHelpers.Require(settings, "userDn");
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return ActiveDirectoryExecutorHelpers.Ok(node, new { success = true, userDn, dryRun = true });

        try
        {
            var connection = ActiveDirectoryExecutorHelpers.BuildConnection(settings);
            var result = await ActiveDirectoryClient.SetUserEnabledAsync(connection, userDn, false, ct).ConfigureAwait(false);
            return result.Success
                ? ActiveDirectoryExecutorHelpers.Ok(node, new { success = true })
                : ActiveDirectoryExecutorHelpers.Fail(node, result.Error ?? "Disable user failed.");
        }
        catch (Exception ex)
        {
            return ActiveDirectoryExecutorHelpers.Fail(node, ex.Message);
        }
    }
}

// ── Add / remove user to group ────────────────────────────────────────────

public sealed class ActiveDirectoryAddUserToGroupExecutor : CapabilityExecutor
{
    public override string ConnectorId => "activeDirectory";
    public override string CapabilityId => "addUserToGroup";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var settings = ActiveDirectoryExecutorHelpers.MergeSettings(node, device);
        // groupDn is read before userDn, so when both are missing the thrown message names
        // groupDn; both reads sit outside the try.
        var groupDn = ActiveDirectoryExecutorHelpers.Require(settings, "groupDn");
        var userDn = ActiveDirectoryExecutorHelpers.Require(settings, "userDn");
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return ActiveDirectoryExecutorHelpers.Ok(node, new { success = true, groupDn, userDn, dryRun = true });

        try
        {
            var connection = ActiveDirectoryExecutorHelpers.BuildConnection(settings);
            // A client result with Success false is turned into a Fail below, not thrown.
            var result = await ActiveDirectoryClient.AddUserToGroupAsync(connection, groupDn, userDn, ct).ConfigureAwait(false);
            return result.Success
                ? ActiveDirectoryExecutorHelpers.Ok(node, new { success = true })
                : ActiveDirectoryExecutorHelpers.Fail(node, result.Error ?? "Add user to group failed.");
        }
        catch (Exception ex)
        {
            return ActiveDirectoryExecutorHelpers.Fail(node, ex.Message);
        }
    }
}

/// <summary>
/// Mirrors the add executor, with the same order of required DNs and the same outside-the-try
/// throws.
/// </summary>
public sealed class ActiveDirectoryRemoveUserFromGroupExecutor : CapabilityExecutor
{
    public override string ConnectorId => "activeDirectory";
    public override string CapabilityId => "removeUserFromGroup";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var settings = ActiveDirectoryExecutorHelpers.MergeSettings(node, device);
        var groupDn = ActiveDirectoryExecutorHelpers.Require(settings, "groupDn");
        var userDn = ActiveDirectoryExecutorHelpers.Require(settings, "userDn");
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return ActiveDirectoryExecutorHelpers.Ok(node, new { success = true, groupDn, userDn, dryRun = true });

        try
        {
            var connection = ActiveDirectoryExecutorHelpers.BuildConnection(settings);
            var result = await ActiveDirectoryClient.RemoveUserFromGroupAsync(
                connection, groupDn, userDn, ct).ConfigureAwait(false);
            return result.Success
                ? ActiveDirectoryExecutorHelpers.Ok(node, new { success = true })
                : ActiveDirectoryExecutorHelpers.Fail(node, result.Error ?? "Remove user from group failed.");
        }
        catch (Exception ex)
        {
            return ActiveDirectoryExecutorHelpers.Fail(node, ex.Message);
        }
    }
}
