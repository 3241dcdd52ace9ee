using System.Text.Json;
using Dalsavik.Core.Engine;
using Dalsavik.Tests.Engine;

namespace Dalsavik.Tests.Connectors;

/// <summary>
/// Needs Debian slapd on 127.0.0.1:389 with suffix dc=dalsavik,dc=test and admin cn=admin / "admin".
/// Each test works under its own new OU.
/// </summary>
public class LdapConnectorTests
{
    private const string Suffix = "dc=dalsavik,dc=test";
    private readonly string _ou = "ou=t" + Guid.NewGuid().ToString("N")[..12] + "," + Suffix;

    private static Dictionary<string, object?> Conn(string? password = "admin") => new()
    {
        ["ldapHost"] = "127.0.0.1", ["ldapPort"] = "389", ["ldapBindDn"] = "cn=admin," + Suffix, ["ldapBindPassword"] = password, ["baseDn"] = Suffix
    };

    private (string, Dictionary<string, object?>) Node(string cap, object settings)
    {
        var d = Conn();
        foreach (var p in JsonSerializer.SerializeToElement(settings).EnumerateObject()) d[p.Name] = p.Value.ToString();
        return ("ldap." + cap, d);
    }

    [Fact]
    public async Task ManageUsersAndGroups_ThenReadThemBack()
    {
        string ada = "uid=ada," + _ou, bob = "uid=bob," + _ou, ops = "cn=ops," + _ou, moved = "ou=moved," + _ou;
        using var h = new EngineHarness();
        var ctx = await h.RunOnceAsync(EngineHarness.Chain(
            Node("createGroup", new { entryDn = _ou, objectClasses = "top,organizationalUnit", attributesJson = $"{{\"ou\":\"{_ou[3..15]}\"}}" }),
            Node("createGroup", new { entryDn = moved, objectClasses = "top,organizationalUnit", attributesJson = "{\"ou\":\"moved\"}" }),
            Node("createUser", new { entryDn = ada, attributesJson = "{\"cn\":\"Ada Lovelace\",\"sn\":\"Lovelace\",\"mail\":\"ada@old.test\",\"userPassword\":\"pw-ada\"}" }),
            Node("createUser", new { entryDn = bob, attributesJson = "{\"cn\":\"Bob\",\"sn\":\"Builder\"}" }),
            Node("createGroup", new { entryDn = ops, attributesJson = $"{{\"cn\":\"ops\",\"member\":[\"{ada}\"]}}" }),
            Node("addUserToGroup", new { groupDn = ops, memberDn = bob }),
            Node("updateUser", new { entryDn = ada, attributesJson = "{\"mail\":\"ada@new.test\"}" }),
            Node("disableUser", new { entryDn = bob, lockAttribute = "description", lockValue = "locked" }),
            Node("moveEntry", new { entryDn = bob, newParentDn = moved }),
            Node("removeUserFromGroup", new { groupDn = ops, memberDn = ada }),
            Node("searchUsers", new { baseDn = _ou, attributes = "mail,description" }),
            Node("getEntry", new { distinguishedName = "uid=bob," + moved }),
            Node("getGroupMembers", new { groupDn = ops }),
            Node("authenticateUser", new { userDn = ada, userPassword = "pw-ada" }),
            Node("testConnection", new { })));

        Assert.True(ctx.State == WorkflowRunState.Completed, ctx.ErrorMessage);
        var users = ctx.Out("n11");
        Assert.Equal(2, users.GetProperty("count").GetInt32());
        var adaOut = users.GetProperty("results").EnumerateArray().Single(e => e.GetProperty("distinguishedName").GetString() == ada);
        Assert.Equal("ada@new.test", adaOut.GetProperty("attributes").GetProperty("mail")[0].GetString());
        var bobOut = ctx.Out("n12");
        Assert.True(bobOut.GetProperty("found").GetBoolean());
        Assert.Equal("locked", bobOut.GetProperty("entry").GetProperty("attributes").GetProperty("description")[0].GetString());
        // member still names bob's old DN: groupOfNames keeps DNs as written (no referential integrity overlay).
        var members = ctx.Out("n13").GetProperty("members").EnumerateArray().Select(m => m.GetProperty("distinguishedName").GetString()).ToList();
        Assert.Equal(new[] { bob }, members);
        Assert.True(ctx.Out("n14").GetProperty("authenticated").GetBoolean());
    }

    [Fact]
    public async Task GetEntry_OfAMissingDn_IsNotFound()
    {
        using var h = new EngineHarness();
        var ctx = await h.RunOnceAsync(EngineHarness.Chain(Node("getEntry", new { distinguishedName = "uid=nobody," + _ou })));
        Assert.True(ctx.State == WorkflowRunState.Completed, ctx.ErrorMessage);
        Assert.False(ctx.Out("n1").GetProperty("found").GetBoolean());
    }

    [Fact]
    public async Task SearchPastMaxResults_ReturnsTheFirstEntries()
    {
        using var h = new EngineHarness();
        var ctx = await h.RunOnceAsync(EngineHarness.Chain(
            Node("createGroup", new { entryDn = _ou, objectClasses = "top,organizationalUnit", attributesJson = $"{{\"ou\":\"{_ou[3..15]}\"}}" }),
            Node("searchUsers", new { ldapFilter = "(objectClass=*)", maxResults = "1" })));
        Assert.True(ctx.State == WorkflowRunState.Completed, ctx.ErrorMessage);
        Assert.Equal(1, ctx.Out("n2").GetProperty("count").GetInt32());
    }

    [Fact]
    public async Task EntryChangedTrigger_StartsARunForANewEntry()
    {
        using var h = new EngineHarness();
        var create = await h.RunAsync(EngineHarness.Chain(Node("createGroup", new { entryDn = _ou, objectClasses = "top,organizationalUnit", attributesJson = $"{{\"ou\":\"{_ou[3..15]}\"}}" })));
        Assert.Equal(WorkflowRunState.Completed, create.State);

        var config = JsonSerializer.Serialize(new { typeId = "LdapEntryChangedTrigger", config = new Dictionary<string, object?>(Conn()) { ["searchBase"] = _ou, ["ldapFilter"] = "(objectClass=inetOrgPerson)", ["pollIntervalSeconds"] = "1" } });
        var graph = TriggerHost.Graph("ldap.entryChanged", new());
        var run = TriggerHost.RunFirstEventAsync(h, graph, config);
        await Task.Delay(1500);
        var add = await h.RunAsync(EngineHarness.Chain(Node("createUser", new { entryDn = "uid=eve," + _ou, attributesJson = "{\"cn\":\"Eve\",\"sn\":\"Adams\"}" })));
        Assert.Equal(WorkflowRunState.Completed, add.State);

        var ctx = await run;
        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        Assert.Equal("uid=eve," + _ou, ctx.Out("start").GetProperty("entry").GetProperty("distinguishedName").GetString());
    }

    [Fact]
    public async Task WrongBindPassword_FailsTheRun_WrongUserPassword_IsNotAuthenticated()
    {
        using var h = new EngineHarness();
        var bad = Conn("wrong");
        bad["distinguishedName"] = Suffix;
        var ctx = await h.RunOnceAsync(EngineHarness.Chain(("ldap.getEntry", bad)));
        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
        Assert.Contains("credential", ctx.ErrorMessage, StringComparison.OrdinalIgnoreCase);

        var auth = await h.RunAsync(EngineHarness.Chain(Node("authenticateUser", new { userDn = "cn=admin," + Suffix, userPassword = "nope" })));
        Assert.False(auth.Out("n1").GetProperty("authenticated").GetBoolean());
    }
}
