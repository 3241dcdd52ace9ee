using Dalsavik.Core.Engine;
using Dalsavik.Stubs.IdentityApi;
using Dalsavik.Tests.Engine;

namespace Dalsavik.Tests.Connectors;

/// <summary>Identity (036): Okta and Azure AD against the stand-in in stubs/IdentityApi.</summary>
public class IdentityConnectorTests
{
    [Fact]
    public async Task OktaCreateUser_StagesUser()
    {
        await using var idp = await IdentityApiServer.StartAsync();
        using var h = new EngineHarness();

        var ctx = await h.RunAsync(EngineHarness.Chain(("identity.oktaCreateUser", new()
        {
            ["domain"] = idp.BaseUrl, ["apiToken"] = idp.OktaToken,
            ["email"] = "kari@fjord.example", ["firstName"] = "Kari", ["lastName"] = "Nordmann"
        })));

        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        var output = ctx.Out("n1");
        Assert.StartsWith("00u", output.GetProperty("userId").GetString());
        Assert.Equal("kari@fjord.example", output.GetProperty("login").GetString());
        // The user is created without activation, so it comes back STAGED.
        Assert.Equal("STAGED", output.GetProperty("status").GetString());
        Assert.Equal("Nordmann", idp.OktaUsers["kari@fjord.example"].GetProperty("lastName").GetString());
    }

    [Fact]
    public async Task AzureAdInviteUser_GetsTokenThenInvites()
    {
        await using var idp = await IdentityApiServer.StartAsync();
        // Registers the client secret the token request must match.
        idp.AzureClients["app-1"] = "s3cret";
        using var h = new EngineHarness();

        var ctx = await h.RunAsync(EngineHarness.Chain(("identity.azureAdInviteUser", new()
        {
            ["tenantId"] = "contoso", ["clientId"] = "app-1", ["clientSecret"] = "s3cret",
            ["email"] = "guest@partner.example", ["displayName"] = "Guest",
            ["loginUrl"] = idp.BaseUrl, ["graphUrl"] = idp.BaseUrl
        })));

        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        var output = ctx.Out("n1");
        Assert.Equal("guest@partner.example", output.GetProperty("invitedUserEmail").GetString());
        Assert.Contains(idp.Invitations["guest@partner.example"], output.GetProperty("inviteRedeemUrl").GetString());
    }

    [Fact]
    public async Task WrongSecret_And_MissingDomain_FailTheStep()
    {
        await using var idp = await IdentityApiServer.StartAsync();
        idp.AzureClients["app-1"] = "s3cret";
        using var h = new EngineHarness();

        var ctx = await h.RunOnceAsync(EngineHarness.Chain(("identity.azureAdInviteUser", new()
        {
            ["tenantId"] = "contoso", ["clientId"] = "app-1", ["clientSecret"] = "wrong",
            ["email"] = "guest@partner.example", ["displayName"] = "Guest",
            ["loginUrl"] = idp.BaseUrl, ["graphUrl"] = idp.BaseUrl
        })));
        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
        // A wrong secret stops the step at the token request, so no invitation is made.
        Assert.Empty(idp.Invitations);

        // No domain is set, so validation fails before any call.
        ctx = await h.RunOnceAsync(EngineHarness.Chain(("identity.oktaCreateUser", new()
        {
            ["apiToken"] = idp.OktaToken, ["email"] = "a@b.example", ["firstName"] = "A", ["lastName"] = "B"
        })));
        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
        Assert.Contains("Okta domain is required", ctx.ErrorMessage);
    }
}
