using Dalsavik.Core.Engine;
using Dalsavik.Tests.Engine;
using static Dalsavik.Tests.Connectors.MailTests;

namespace Dalsavik.Tests.Connectors;

/// <summary>
/// 043 Active Directory against slapd with the AD-lite schema (stubs/ActiveDirectoryLdap), set up by
/// servers/ad-setup.sh: ldap://127.0.0.1:3389, ldaps://127.0.0.1:3636, seeded with CN=Jo Smith and CN=Helpdesk.
/// </summary>
public class ActiveDirectoryTests
{
    // The client reports attribute names in lower case on Linux.
    private const string Base = "DC=corp,DC=local", Users = "OU=Users," + Base, Jo = "CN=Jo Smith," + Users, Helpdesk = "CN=Helpdesk," + Users;

    private static Dictionary<string, object?> Conn(params (string Key, object? Value)[] more)
    {
        var s = S(("host", "127.0.0.1"), ("port", "3389"), ("baseDn", Base), ("bindDn", "CN=svc-dalsavik," + Base), ("bindPassword", "Passw0rd!"));
        foreach (var (k, v) in more) s[k] = v;
        return s;
    }

    [Fact]
    public async Task Reads_users_groups_and_checks_a_password()
    {
        using var h = new EngineHarness();
        var ctx = await h.RunAsync(EngineHarness.Chain(
            ("activeDirectory.testConnection", Conn()),
            ("activeDirectory.searchUsers", Conn(("searchBase", Users), ("attributes", "sAMAccountName,mail"))),
            ("activeDirectory.getUser", Conn(("userDn", Jo))),
            ("activeDirectory.searchGroups", Conn()),
            ("activeDirectory.authenticateUser", Conn(("userIdentity", Jo), ("userPassword", "JoPass1!"))),
            ("activeDirectory.authenticateUser", Conn(("userIdentity", Jo), ("userPassword", "wrong")))));

        Completed(ctx);
        var found = Out(ctx, "n2").GetProperty("found");
        Assert.Contains(found.EnumerateArray(), u => u.GetProperty("samaccountname").GetString() == "jsmith");
        Assert.True(Out(ctx, "n3").GetProperty("user").GetProperty("enabled").GetBoolean());
        Assert.Contains(Out(ctx, "n4").GetProperty("found").EnumerateArray(), g => g.GetProperty("cn").GetString() == "Helpdesk");
        Assert.True(Out(ctx, "n5").GetProperty("authenticated").GetBoolean());
        Assert.False(Out(ctx, "n6").GetProperty("authenticated").GetBoolean());
    }

    [Fact]
    public async Task A_search_matching_more_than_maxResults_returns_the_first_entries()
    {
        using var h = new EngineHarness();
        var ctx = await RunOnce(h, EngineHarness.Chain(("activeDirectory.searchUsers", Conn(("ldapFilter", "(objectClass=*)"), ("maxResults", "2")))));
        Completed(ctx);
        Assert.Equal(2, Out(ctx, "n1").GetProperty("found").GetArrayLength());
    }

    [Fact]
    public async Task Creates_changes_groups_and_moves_a_user()
    {
        using var h = new EngineHarness();
        var id = Guid.NewGuid().ToString("N")[..6];
        var user = $"CN=Temp {id},{Users}";
        var group = $"CN=Team {id},{Users}";
        var ctx = await h.RunAsync(EngineHarness.Chain(
            ("activeDirectory.createUser", Conn(("port", "3636"), ("useSsl", "true"), ("userDn", user), ("sAMAccountName", $"temp{id}"),
                ("password", "N3w-Pass!"), ("mail", $"temp{id}@corp.local"))),
            ("activeDirectory.updateUser", Conn(("userDn", user), ("attributesJson", """{"department":"Finance"}"""))),
            ("activeDirectory.disableUser", Conn(("userDn", user))),
            ("activeDirectory.createGroup", Conn(("groupDn", group), ("description", "temp team"))),
            ("activeDirectory.addUserToGroup", Conn(("groupDn", group), ("userDn", user))),
            ("activeDirectory.addUserToGroup", Conn(("groupDn", group), ("userDn", Jo))),
            ("activeDirectory.removeUserFromGroup", Conn(("groupDn", group), ("userDn", Jo))),
            ("activeDirectory.getGroupMembers", Conn(("groupDn", group))),
            ("activeDirectory.moveUser", Conn(("userDn", user), ("newParentDn", "OU=Leavers," + Base))),
            ("activeDirectory.getUser", Conn(("userDn", $"CN=Temp {id},OU=Leavers,{Base}"), ("attributes", "department,userAccountControl")))));

        Completed(ctx);
        var members = Out(ctx, "n8").GetProperty("members");
        Assert.Equal(user, Assert.Single(members.EnumerateArray()).GetProperty("distinguishedName").GetString(), ignoreCase: true);
        var moved = Out(ctx, "n10").GetProperty("user");
        Assert.Equal("Finance", moved.GetProperty("department").GetString());
        Assert.False(moved.GetProperty("enabled").GetBoolean());
    }

    [Fact]
    public async Task Creates_a_group_whose_common_name_has_a_comma()
    {
        using var h = new EngineHarness();
        var id = Guid.NewGuid().ToString("N")[..6];
        var ctx = await RunOnce(h, EngineHarness.Chain(
            ("activeDirectory.createGroup", Conn(("cn", $"Team, {id}"), ("parentOu", Users))),
            ("activeDirectory.searchGroups", Conn(("ldapFilter", $"(cn=Team, {id})"), ("attributes", "cn")))));
        Completed(ctx);
        Assert.Equal($@"CN=Team\, {id},{Users}", Out(ctx, "n1").GetProperty("groupDn").GetString());
        Assert.Equal($"Team, {id}", Assert.Single(Out(ctx, "n2").GetProperty("found").EnumerateArray()).GetProperty("cn").GetString());
    }

    [Fact]
    public async Task User_and_group_changed_triggers_start_runs_for_changed_entries()
    {
        using var h = new EngineHarness();
        // Directory timestamps have whole seconds: changes an earlier test made in the second the
        // triggers start would count as new.
        await Task.Delay(1100);
        // GraphTriggerConfigDeriver maps no activeDirectory.* node, so the workflows carry their trigger config.
        Task<Dalsavik.Core.Engine.ExecutionContext> Start(string node, string typeId) => TriggerHost.RunFirstEventAsync(h,
            TriggerHost.Graph(node, Conn()),
            System.Text.Json.JsonSerializer.Serialize(new { typeId, config = Conn(("pollIntervalSeconds", "1")) }), timeoutSeconds: 20);
        var userRun = Start("activeDirectory.userChanged", "ActiveDirectoryUserChangedTrigger");
        var groupRun = Start("activeDirectory.groupChanged", "ActiveDirectoryGroupChangedTrigger");
        await Task.Delay(1100); // the triggers fire for changes made after they start

        var dept = "Ops-" + Guid.NewGuid().ToString("N")[..4];
        Completed(await h.RunAsync(EngineHarness.Chain(
            ("activeDirectory.updateUser", Conn(("userDn", Jo), ("attributesJson", $$"""{"department":"{{dept}}"}"""))),
            ("activeDirectory.updateUser", Conn(("userDn", Helpdesk), ("attributesJson", """{"description":"changed"}"""))))));

        Completed(await userRun);
        Assert.Equal(dept, Out(await userRun, "start").GetProperty("user").GetProperty("department").GetString());
        Completed(await groupRun);
        Assert.Equal(Helpdesk, Out(await groupRun, "start").GetProperty("group").GetProperty("dn").GetString(), ignoreCase: true);
    }

    [Fact]
    public async Task Create_user_is_refused_without_ldaps_and_a_wrong_bind_fails()
    {
        using var h = new EngineHarness();
        var plain = await RunOnce(h, EngineHarness.Chain(("activeDirectory.createUser", Conn(("userDn", "CN=X," + Users), ("sAMAccountName", "x"), ("password", "p")))));
        Assert.Contains("createUser requires LDAPS", plain.ErrorMessage);

        var badBind = await RunOnce(h, EngineHarness.Chain(("activeDirectory.testConnection", Conn(("bindPassword", "nope")))));
        Assert.NotEqual(WorkflowRunState.Completed, badBind.State);
        Assert.Contains("credential", badBind.ErrorMessage, StringComparison.OrdinalIgnoreCase);
    }
}
