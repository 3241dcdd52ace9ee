/*
 * Each class runs one capability of the "ldap" connector. They all follow the same path: merge
 * node settings over device configuration, short-circuit in preview mode with a canned result,
 * build connection options, call LdapClient, and shape the reply through LdapExecutorHelpers.Ok.
 * Settings are read through the helpers, so a missing required value throws
 * InvalidOperationException. Each executor's catch turns that exception, and any LDAP or network
 * exception, into a failed StepOutcome carrying the exception message. Nothing is shared between
 * calls; every execution opens and disposes its own connection inside LdapClient.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dalsavik.Core.Connectors;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;
using ExecutionMode = Dalsavik.Core.Engine.ExecutionMode;

namespace Dalsavik.Connectors.Ldap;

public sealed class LdapTestConnectionExecutor : CapabilityExecutor
{
    public override string ConnectorId => "ldap";
    public override string CapabilityId => "testConnection";

    /// <summary>
    /// Binds with the configured service account and reports connected = true only if the bind does
    /// not throw.
    /// </summary>
    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s = LdapExecutorHelpers.MergeSettings(node, device);
        // The preview check comes before any Require call, so a node with no ldapHost or
        // credentials still previews successfully and never contacts a server.
        if (ctx.ExecutionMode == ExecutionMode.Preview) return LdapExecutorHelpers.Ok(node, new { connected = true, preview = true });

        try
        {
            await LdapClient.TestConnectionAsync(LdapExecutorHelpers.BuildConnection(s), ct).ConfigureAwait(false);
            return LdapExecutorHelpers.Ok(node, new { connected = true });
        }
        catch (System.Exception ex) { return LdapExecutorHelpers.Fail(node, ex.Message); }
    }
}

public sealed class LdapSearchExecutor : CapabilityExecutor
{
    public override string ConnectorId => "ldap";
    public override string CapabilityId => "search";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s = LdapExecutorHelpers.MergeSettings(node, device);
        if (ctx.ExecutionMode == ExecutionMode.Preview) return LdapExecutorHelpers.Ok(node, new { count = 0, results = System.Array.Empty<object>(), preview = true });

        try
        {
            var conn = LdapExecutorHelpers.BuildConnection(s);
            // The search base falls back to the bind DN when baseDn is blank. The filter is
            // mandatory here, unlike the user and group searches, and maxResults defaults to 50
            // when unset or unparsable.
            var result = await LdapClient.SearchAsync(
                conn,
                LdapExecutorHelpers.ResolveSearchBase(s),
                LdapExecutorHelpers.Require(s, "ldapFilter"),
                LdapExecutorHelpers.ParseAttributes(s),
                LdapExecutorHelpers.GetInt(s, "maxResults", 50), ct).ConfigureAwait(false);

            return LdapExecutorHelpers.Ok(node, LdapExecutorHelpers.ToSearchOutput(result));
        }
        catch (System.Exception ex) { return LdapExecutorHelpers.Fail(node, ex.Message); }
    }
}

public sealed class LdapGetEntryExecutor : CapabilityExecutor
{
    public override string ConnectorId => "ldap";
    public override string CapabilityId => "getEntry";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s = LdapExecutorHelpers.MergeSettings(node, device);
        if (ctx.ExecutionMode == ExecutionMode.Preview) return LdapExecutorHelpers.Ok(node, new { found = false, preview = true });

        try
        {
            var conn = LdapExecutorHelpers.BuildConnection(s);
            var attrs = LdapExecutorHelpers.ParseAttributes(s);

            var entry = await LdapClient.GetEntryAsync(conn, LdapExecutorHelpers.Require(s, "distinguishedName"), attrs, ct).ConfigureAwait(false);
            // GetEntryAsync returns null for a DN the server reports as missing, so an absent
            // entry is a successful step with found = false and entry = null, not a failure.
            return LdapExecutorHelpers.Ok(node, new { found = entry != null, entry = entry == null ? (object?)null : LdapExecutorHelpers.ToEntryOutput(entry) });
        }
        catch (System.Exception ex) { return LdapExecutorHelpers.Fail(node, ex.Message); }
    }
}

public sealed class LdapSearchUsersExecutor : CapabilityExecutor
{
    public override string ConnectorId => "ldap";
    public override string CapabilityId => "searchUsers";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s = LdapExecutorHelpers.MergeSettings(node, device);
        // The filter is resolved before the preview check. A blank or missing ldapFilter falls
        // back to this default, which matches entries of any of the three person-like object
        // classes.
        var filter = LdapExecutorHelpers.Get(s, "ldapFilter", "(|(objectClass=inetOrgPerson)(objectClass=person)(objectClass=posixAccount))");
        if (ctx.ExecutionMode == ExecutionMode.Preview) return LdapExecutorHelpers.Ok(node, new { count = 0, results = System.Array.Empty<object>(), preview = true });

        try
        {
            var conn = LdapExecutorHelpers.BuildConnection(s);
            var result = await LdapClient.SearchAsync(
                conn,
                LdapExecutorHelpers.ResolveSearchBase(s),
                filter,
                LdapExecutorHelpers.ParseAttributes(s),
                LdapExecutorHelpers.GetInt(s, "maxResults", 50), ct).ConfigureAwait(false);

            return LdapExecutorHelpers.Ok(node, LdapExecutorHelpers.ToSearchOutput(result));
        }
        catch (System.Exception ex) { return LdapExecutorHelpers.Fail(node, ex.Message); }
    }
}

public sealed class LdapSearchGroupsExecutor : CapabilityExecutor
{
    public override string ConnectorId => "ldap";
    public override string CapabilityId => "searchGroups";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s = LdapExecutorHelpers.MergeSettings(node, device);
        // Same fallback rule as searchUsers, but the default matches the three common group object
        // classes; a non-blank ldapFilter replaces it entirely.
        var filter = LdapExecutorHelpers.Get(s, "ldapFilter", "(|(objectClass=groupOfNames)(objectClass=groupOfUniqueNames)(objectClass=posixGroup))");
        if (ctx.ExecutionMode == ExecutionMode.Preview) return LdapExecutorHelpers.Ok(node, new { count = 0, results = System.Array.Empty<object>(), preview = true });

        try
        {
            var conn = LdapExecutorHelpers.BuildConnection(s);
            var result = await LdapClient.SearchAsync(
                conn,
                LdapExecutorHelpers.ResolveSearchBase(s),
                filter,
                LdapExecutorHelpers.ParseAttributes(s),
                LdapExecutorHelpers.GetInt(s, "maxResults", 50), ct).ConfigureAwait(false);

            return LdapExecutorHelpers.Ok(node, LdapExecutorHelpers.ToSearchOutput(result));
        }
        catch (System.Exception ex) { return LdapExecutorHelpers.Fail(node, ex.Message); }
    }
}

public sealed class LdapGetGroupMembersExecutor : CapabilityExecutor
{
    public override string ConnectorId => "ldap";
    public override string CapabilityId => "getGroupMembers";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s = LdapExecutorHelpers.MergeSettings(node, device);
        if (ctx.ExecutionMode == ExecutionMode.Preview) return LdapExecutorHelpers.Ok(node, new { count = 0, members = System.Array.Empty<object>(), preview = true });

        try
        {
            var conn = LdapExecutorHelpers.BuildConnection(s);
            var groupDn = LdapExecutorHelpers.Require(s, "groupDn");
            // Only the three membership attributes are requested, so the parsed entry holds at
            // most these keys.
            var entry = await LdapClient.GetEntryAsync(conn, groupDn, new[] { "member", "uniqueMember", "memberUid" }, ct).ConfigureAwait(false);
            if (entry == null)
                return LdapExecutorHelpers.Ok(node, new { count = 0, members = System.Array.Empty<object>() });

            // Values from all three attributes are pooled and deduplicated ignoring case, so
            // "cn=a,dc=x" in member and "CN=A,DC=X" in uniqueMember give one member. Each value is
            // wrapped as distinguishedName whichever attribute it came from.
            var members = entry.Attributes
                .Where(p => p.Key.Equals("member", System.StringComparison.OrdinalIgnoreCase) ||
                             p.Key.Equals("uniqueMember", System.StringComparison.OrdinalIgnoreCase) ||
                             p.Key.Equals("memberUid", System.StringComparison.OrdinalIgnoreCase))
                .SelectMany(p => p.Value)
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .Select(m => new { distinguishedName = m })
                .ToArray();

            return LdapExecutorHelpers.Ok(node, new { count = members.Length, members });
        }
        catch (System.Exception ex) { return LdapExecutorHelpers.Fail(node, ex.Message); }
    }
}

public sealed class LdapAuthenticateUserExecutor : CapabilityExecutor
{
    public override string ConnectorId => "ldap";
    public override string CapabilityId => "authenticateUser";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s = LdapExecutorHelpers.MergeSettings(node, device);
        if (ctx.ExecutionMode == ExecutionMode.Preview) return LdapExecutorHelpers.Ok(node, new { authenticated = true, preview = true });

        try
        {
            var conn = LdapExecutorHelpers.BuildConnection(s);
            var result = await LdapClient.AuthenticateAsync(
                conn,
                LdapExecutorHelpers.Require(s, "userDn"),
                LdapExecutorHelpers.Require(s, "userPassword"), ct).ConfigureAwait(false);

            // A rejected password comes back here as authenticated = false with an error message,
            // and the step still succeeds. Only other LDAP errors, such as an unreachable server,
            // propagate to the catch and fail the step.
            return LdapExecutorHelpers.Ok(node, new
            {
                authenticated = result.Authenticated,
                error = result.Error
            });
        }
        catch (System.Exception ex) { return LdapExecutorHelpers.Fail(node, ex.Message); }
    }
}
