using Dalsavik.Api.Services;
using Dalsavik.Api.Services.Cloud;
using Dalsavik.Cloud.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dalsavik.Tests.Cloud;

/// <summary>Agents, instances, exported graphs and share links, called through the Api's own cloud clients.</summary>
[Collection("cloud")]
public sealed class CloudAgentTests(CloudStandInFixture cloud)
{
    /// <summary>
    /// Each call gets a new client without a base address; the cloud's address comes from
    /// Cloud:ControlPlaneUrl in Config.
    /// </summary>
    private sealed class Factory : IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => new();
    }

    /// <summary>
    /// With apiKey left null, Cloud:ApiKey is unset, which the auth and export clients do not need.
    /// </summary>
    private IConfiguration Config(string? apiKey = null) => new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
    {
        ["Cloud:ControlPlaneUrl"] = cloud.BaseUrl, ["Cloud:ApiKey"] = apiKey
    }).Build();

    [Fact]
    public async Task Api_clients_provision_up_to_the_plan_cap_upload_exports_push_share_links_and_agents_are_listed_and_deleted()
    {
        var auth = new CloudAuthClient(new Factory(), Config(), NullLogger<CloudAuthClient>.Instance);
        var export = new CloudExportClient(new Factory(), Config(), NullLogger<CloudExportClient>.Instance);
        Assert.True((await CloudConnectionHelper.ProbeReachabilityAsync(new HttpClient(), cloud.BaseUrl)).Reachable);

        var (email, _) = await cloud.RegisterAsync("Free");
        var login = await auth.ForwardAsync(HttpMethod.Post, "/api/auth/login", $$"""{"email":"{{email}}","password":"Passw0rd!x"}""", null);
        var token = System.Text.Json.JsonDocument.Parse(login.Body).RootElement.GetProperty("token").GetString()!;
        // This is the Free plan's limit; the loop below provisions exactly three instances to
        // reach it.
        Assert.Equal((3, 3), await auth.FetchPlanLimitAsync(token));

        var ids = new List<string>();
        string apiKey = "";
        for (var i = 0; i < 3; i++)
        {
            var (provisioned, error) = await export.ProvisionRuntimeInstanceAsync(null, token, $"line-{i}", 7);
            Assert.True(provisioned is not null, error);
            ids.Add(provisioned!.TokenId);
            // The last agent token is kept as the runtime API key for the share-link calls below.
            apiKey = provisioned.AgentToken;
            await cloud.ReportHeartbeatAsync(apiKey);
        }
        // The fourth instance is refused with a message rather than an exception.
        var (capped, capError) = await export.ProvisionRuntimeInstanceAsync(null, token, "line-3");
        Assert.Null(capped);
        Assert.Contains("Agent limit reached", capError);

        var agents = await auth.ForwardAsync(HttpMethod.Get, "/api/agents", null, token);
        // Both sides are sorted, because the listing order is not fixed.
        Assert.Equal(ids.Order(), System.Text.Json.JsonDocument.Parse(agents.Body).RootElement.EnumerateArray().Select(a => a.GetProperty("agentId").GetString()).Order());

        const string graph = """{"nodes":[{"id":"n1","type":"trigger.manual"}],"edges":[]}""";
        // A null result means the upload succeeded; the graph is then stored verbatim on that
        // instance.
        Assert.Null(await export.UploadExportedWorkflowGraphAsync(null, token, ids[2], graph));
        using (var scope = cloud.App.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<DalsavikCloudDbContext>();
            Assert.Equal(graph, (await db.RuntimeInstances.SingleAsync(r => r.InstanceId == ids[2])).ExportedGraphJson);
        }

        // Share links go up with the runtime's API key; a wrong key gets nothing.
        var shareToken = "share-" + Guid.NewGuid().ToString("N");
        var shares = new CloudShareLinkService(Config(apiKey), new Factory(), NullLogger<CloudShareLinkService>.Instance);
        // On success the push returns the public URL, which ends in /share/ and the token.
        Assert.EndsWith("/share/" + shareToken, await shares.PushShareLinkAsync(shareToken, 7, "Line", "view", "ops", DateTime.UtcNow.AddDays(1), null));
        Assert.Null(await new CloudShareLinkService(Config("wrong-key"), new Factory(), NullLogger<CloudShareLinkService>.Instance)
            .PushShareLinkAsync("share-x", 7, "Line", "view", "ops", DateTime.UtcNow.AddDays(1), null));
        // Revoking keeps the row and marks it revoked, so SingleAsync below still finds it.
        await shares.RevokeShareLinkAsync(shareToken);
        using (var scope = cloud.App.Services.CreateScope())
            Assert.True((await scope.ServiceProvider.GetRequiredService<DalsavikCloudDbContext>().CloudShareLinks.SingleAsync(l => l.Token == shareToken)).IsRevoked);

        Assert.True((await auth.ForwardAsync(HttpMethod.Delete, $"/api/agents/{ids[0]}", null, token)).Ok);
        // A second delete of the same agent is 404, not success.
        Assert.Equal(404, (await auth.ForwardAsync(HttpMethod.Delete, $"/api/agents/{ids[0]}", null, token)).StatusCode);
        // Deleting an agent frees its place under the cap, so a new instance can be provisioned.
        var (again, _) = await export.ProvisionRuntimeInstanceAsync(null, token, "line-4");
        Assert.NotNull(again);
    }

    [Fact]
    public async Task Paired_agents_heartbeat_up_to_the_free_cap_and_a_deleted_agents_token_is_refused()
    {
        var (email, _) = await cloud.RegisterAsync("Free");
        var token = (await cloud.LoginAsync(email, "Passw0rd!x")).GetProperty("token").GetString()!;
        // Each id is cut to 20 characters: "agent-n-" plus 12 characters of a new Guid.
        var ids = Enumerable.Range(0, 4).Select(i => $"agent-{i}-{Guid.NewGuid():N}"[..20]).ToArray();
        var tokens = new List<string>();
        foreach (var id in ids[..3])
        {
            // A Runtime pairs by signing in as an agent.
            var (paired, pair) = await cloud.SendAsync(HttpMethod.Post, "/api/auth/login", new { email, password = "Passw0rd!x", clientType = "agent", agentId = id });
            Assert.Equal(200, paired);
            tokens.Add(pair.GetProperty("token").GetString()!);
            Assert.Equal(200, (await cloud.SendAsync(HttpMethod.Post, "/api/agents/heartbeat", new { agentId = id, status = "Idle" }, tokens[^1])).Status);
        }
        // The fourth agent login exceeds the Free cap of three and is refused with 403, with the
        // plan named in the error.
        var (capped, refusal) = await cloud.SendAsync(HttpMethod.Post, "/api/auth/login", new { email, password = "Passw0rd!x", clientType = "agent", agentId = ids[3] });
        Assert.Equal(403, capped);
        Assert.Contains("Agent limit reached for your Free plan", refusal.GetProperty("error").GetString());

        // Deleting an agent frees its place and ends its session at once.
        Assert.Equal(200, (await cloud.SendAsync(HttpMethod.Delete, $"/api/agents/{ids[0]}", bearer: token)).Status);
        Assert.Equal(401, (await cloud.SendAsync(HttpMethod.Get, "/api/auth/me", bearer: tokens[0])).Status);
        Assert.Equal(401, (await cloud.SendAsync(HttpMethod.Post, "/api/agents/heartbeat", new { agentId = ids[0] }, tokens[0])).Status);
        // The place freed by the deletion lets the fourth agent pair.
        Assert.Equal(200, (await cloud.SendAsync(HttpMethod.Post, "/api/auth/agent-pair", new { agentId = ids[3] }, token)).Status);
    }

    [Fact]
    public async Task An_agent_paired_by_one_account_stays_with_it_when_another_pairs_it_from_a_catalog_package()
    {
        var agentId = "agent-" + Guid.NewGuid().ToString("N")[..12];
        var (owner, ownerId) = await cloud.RegisterAsync("Free");
        var ownerToken = (await cloud.LoginAsync(owner, "Passw0rd!x")).GetProperty("token").GetString()!;
        Assert.Equal(200, (await cloud.SendAsync(HttpMethod.Post, "/api/auth/agent-pair", new { agentId }, ownerToken)).Status);

        var (other, _) = await cloud.RegisterAsync("Free");
        var otherToken = (await cloud.LoginAsync(other, "Passw0rd!x")).GetProperty("token").GetString()!;
        // A catalog-claimable pairing cannot take an agent that another account already owns; it
        // gets 409 and ownership is unchanged.
        var (s, _) = await cloud.SendAsync(HttpMethod.Post, "/api/auth/agent-pair",
            new { agentId, packageId = "pkg-" + Guid.NewGuid().ToString("N")[..8], bindingMode = "catalogClaimable" }, otherToken);
        Assert.Equal(409, s);
        using var scope = cloud.App.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<DalsavikCloudDbContext>();
        Assert.Equal(ownerId, (await db.RuntimeInstances.SingleAsync(r => r.InstanceId == agentId)).OwnerId);
    }
}
