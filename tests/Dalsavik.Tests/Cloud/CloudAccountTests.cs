using System.Net.Http.Json;
using System.Text.Json;
using Dalsavik.Cloud.Services;
using Dalsavik.Tests.Api;
using Microsoft.Extensions.DependencyInjection;

namespace Dalsavik.Tests.Cloud;

/// <summary>Registration, sessions, licence requests and tier defaults on the started cloud stand-in.</summary>
[Collection("cloud")]
public sealed class CloudAccountTests(CloudStandInFixture cloud)
{
    /// <summary>
    /// Registration and login share one password, and the helper logins reuse it.
    /// </summary>
    private const string Password = "Passw0rd!x";

    [Fact]
    public async Task Free_registers_approved_pro_waits_until_admin_approves_or_rejects()
    {
        var free = $"free-{Guid.NewGuid():N}@example.test";
        var (s, body) = await cloud.SendAsync(HttpMethod.Post, "/api/auth/register", new { email = free, password = Password, licenseTier = "Free" });
        Assert.Equal(200, s);
        Assert.False(string.IsNullOrEmpty(body.GetProperty("token").GetString()));
        Assert.Equal("Approved", body.GetProperty("licenseApprovalStatus").GetString());

        var pro = $"pro-{Guid.NewGuid():N}@example.test";
        (s, body) = await cloud.SendAsync(HttpMethod.Post, "/api/auth/register", new { email = pro, password = Password, licenseTier = "Pro" });
        Assert.True(body.GetProperty("pendingApproval").GetBoolean());
        (s, body) = await cloud.SendAsync(HttpMethod.Post, "/api/auth/login", new { email = pro, password = Password });
        Assert.Equal(403, s);
        Assert.True(body.GetProperty("pendingApproval").GetBoolean());

        var proId = await cloud.UserIdAsync(pro);
        // Only an admin approves: the Free user's own token is refused.
        var freeToken = (await cloud.LoginAsync(free, Password)).GetProperty("token").GetString();
        Assert.Equal(403, (await cloud.SendAsync(HttpMethod.Post, $"/api/admin/licenses/{proId}/approve", new { }, freeToken)).Status);
        Assert.Equal(200, (await cloud.SendAsync(HttpMethod.Post, $"/api/admin/licenses/{proId}/approve", new { }, await cloud.AdminTokenAsync())).Status);
        var login = await cloud.LoginAsync(pro, Password);
        Assert.Equal("Approved", login.GetProperty("licenseApprovalStatus").GetString());
        Assert.Equal("Pro", login.GetProperty("licenseTier").GetString());

        // A rejected tier still blocks login, and the 403 body says why.
        var ent = $"ent-{Guid.NewGuid():N}@example.test";
        await cloud.SendAsync(HttpMethod.Post, "/api/auth/register", new { email = ent, password = Password, licenseTier = "Enterprise" });
        var entId = await cloud.UserIdAsync(ent);
        Assert.Equal(200, (await cloud.SendAsync(HttpMethod.Post, $"/api/admin/licenses/{entId}/reject", new { notes = "no" }, await cloud.AdminTokenAsync())).Status);
        (s, body) = await cloud.SendAsync(HttpMethod.Post, "/api/auth/login", new { email = ent, password = Password });
        Assert.Equal(403, s);
        Assert.Equal("Rejected", body.GetProperty("licenseApprovalStatus").GetString());
    }

    [Fact]
    public async Task Registration_forwarded_by_the_api_in_pascal_case_waits_for_the_admin()
    {
        // The Api forwards the registration itself. The 403 at the cloud's login shows the tier
        // arrived as Pro despite the different casing.
        await using var api = await ApiHost.StartAsync($"Cloud:ControlPlaneUrl={cloud.BaseUrl}");
        var email = $"pro-{Guid.NewGuid():N}@example.test";
        var reg = await api.JsonAsync(await api.Http.PostAsJsonAsync("/api/cloud/register", new { email, password = Password, licenseTier = "Pro" }));
        Assert.True(reg.GetProperty("pendingApproval").GetBoolean());
        Assert.Equal(403, (await cloud.SendAsync(HttpMethod.Post, "/api/auth/login", new { email, password = Password })).Status);
    }

    [Fact]
    public async Task Sessions_login_me_single_use_refresh_logout_and_agent_pair_refresh_revoke()
    {
        var (email, userId) = await cloud.RegisterAsync("Free");
        var login = await cloud.LoginAsync(email, Password);
        var token = login.GetProperty("token").GetString()!;
        var (s, me) = await cloud.SendAsync(HttpMethod.Get, "/api/auth/me", bearer: token);
        Assert.Equal(userId, me.GetProperty("userId").GetString());

        // Refresh tokens are single-use. Refreshing also ends the access token issued with the old
        // one, so both old values give 401 afterwards.
        var refresh = login.GetProperty("refreshToken").GetString();
        (s, var rotated) = await cloud.SendAsync(HttpMethod.Post, "/api/auth/refresh", new { refreshToken = refresh });
        Assert.Equal(200, s);
        Assert.Equal(401, (await cloud.SendAsync(HttpMethod.Post, "/api/auth/refresh", new { refreshToken = refresh })).Status);
        Assert.Equal(401, (await cloud.SendAsync(HttpMethod.Get, "/api/auth/me", bearer: token)).Status);
        token = rotated.GetProperty("token").GetString()!;

        (s, var agent) = await cloud.SendAsync(HttpMethod.Post, "/api/auth/agent-pair", new { agentId = "agent-" + Guid.NewGuid().ToString("N")[..8] }, token);
        Assert.Equal(200, s);
        var agentId = agent.GetProperty("agentId").GetString();
        (s, var agent2) = await cloud.SendAsync(HttpMethod.Post, "/api/auth/refresh", new { refreshToken = agent.GetProperty("refreshToken").GetString(), agentId });
        Assert.Equal(200, s);
        Assert.Equal(401, (await cloud.SendAsync(HttpMethod.Post, "/api/auth/refresh", new { refreshToken = agent.GetProperty("refreshToken").GetString(), agentId })).Status);
        var agentToken = agent2.GetProperty("token").GetString()!;
        Assert.Equal(200, (await cloud.SendAsync(HttpMethod.Get, "/api/auth/me", bearer: agentToken)).Status);
        // Deleting the agent's session with the user's token ends both the agent's access token
        // and its latest refresh token.
        Assert.Equal(200, (await cloud.SendAsync(HttpMethod.Delete, $"/api/sessions/{agentToken}", bearer: token)).Status);
        Assert.Equal(401, (await cloud.SendAsync(HttpMethod.Get, "/api/auth/me", bearer: agentToken)).Status);
        Assert.Equal(401, (await cloud.SendAsync(HttpMethod.Post, "/api/auth/refresh", new { refreshToken = agent2.GetProperty("refreshToken").GetString(), agentId })).Status);

        // Logout ends only the session whose token was sent.
        Assert.Equal(200, (await cloud.SendAsync(HttpMethod.Post, "/api/auth/logout", bearer: token)).Status);
        Assert.Equal(401, (await cloud.SendAsync(HttpMethod.Get, "/api/auth/me", bearer: token)).Status);
    }

    [Fact]
    public async Task A_user_demoted_from_admin_gets_operator_sessions_on_refresh()
    {
        // The user is created and promoted by the admin, so the Admin role is in place before the
        // first login.
        var admin = await cloud.AdminTokenAsync();
        var email = $"lead-{Guid.NewGuid():N}@example.test";
        var (s, created) = await cloud.SendAsync(HttpMethod.Post, "/api/users", new { email, password = Password }, admin);
        Assert.Equal(200, s);
        var roleUrl = $"/api/users/{created.GetProperty("userId").GetString()}/role";
        Assert.Equal(200, (await cloud.SendAsync(HttpMethod.Put, roleUrl, new { role = "Admin" }, admin)).Status);
        var login = await cloud.LoginAsync(email, Password);
        var (_, agent) = await cloud.SendAsync(HttpMethod.Post, "/api/auth/agent-pair",
            new { agentId = "agent-" + Guid.NewGuid().ToString("N")[..8] }, login.GetProperty("token").GetString());
        Assert.Equal("Admin", agent.GetProperty("role").GetString());

        // The role is read again on refresh rather than copied from the old session, for user and
        // agent sessions alike.
        Assert.Equal(200, (await cloud.SendAsync(HttpMethod.Put, roleUrl, new { role = "Operator" }, admin)).Status);
        var (_, rotated) = await cloud.SendAsync(HttpMethod.Post, "/api/auth/refresh", new { refreshToken = login.GetProperty("refreshToken").GetString() });
        Assert.Equal("Operator", rotated.GetProperty("role").GetString());
        var (_, agentRotated) = await cloud.SendAsync(HttpMethod.Post, "/api/auth/refresh",
            new { refreshToken = agent.GetProperty("refreshToken").GetString(), agentId = agent.GetProperty("agentId").GetString() });
        Assert.Equal("Operator", agentRotated.GetProperty("role").GetString());
    }

    [Fact]
    public async Task Renewal_and_plan_change_wait_for_approval_and_a_downgrade_over_the_agent_cap_is_refused()
    {
        var (email, id) = await cloud.RegisterAsync("Pro");
        var token = (await cloud.LoginAsync(email, Password)).GetProperty("token").GetString()!;
        var before = DateTime.Parse((await cloud.SendAsync(HttpMethod.Get, "/api/auth/me", bearer: token)).Body.GetProperty("licenseExpiresAt").GetString()!);

        var (s, body) = await cloud.SendAsync(HttpMethod.Post, "/api/auth/renew-license", new { }, token);
        Assert.True(body.GetProperty("pendingApproval").GetBoolean());
        // A second renewal while one is pending is refused with 400.
        Assert.Equal(400, (await cloud.SendAsync(HttpMethod.Post, "/api/auth/renew-license", new { }, token)).Status);
        // The same approve endpoint completes a renewal and, further down, a plan change.
        Assert.Equal(200, (await cloud.SendAsync(HttpMethod.Post, $"/api/admin/licenses/{id}/approve", new { }, await cloud.AdminTokenAsync())).Status);
        var after = DateTime.Parse((await cloud.SendAsync(HttpMethod.Get, "/api/auth/me", bearer: token)).Body.GetProperty("licenseExpiresAt").GetString()!);
        Assert.True(after > before);

        // Four agents on Pro; Free allows three, so the downgrade is refused.
        for (var i = 0; i < 4; i++)
            Assert.Equal(200, (await cloud.ProvisionOnlineAsync(token, $"a{i}")).Status);
        (s, body) = await cloud.SendAsync(HttpMethod.Post, "/api/auth/change-license", new { licenseTier = "Free" }, token);
        Assert.Equal(400, s);
        Assert.Equal("Pro", body.GetProperty("licenseTier").GetString());

        (s, body) = await cloud.SendAsync(HttpMethod.Post, "/api/auth/change-license", new { licenseTier = "Enterprise" }, token);
        Assert.True(body.GetProperty("pendingApproval").GetBoolean());
        Assert.Equal("Pro", (await cloud.SendAsync(HttpMethod.Get, "/api/auth/me", bearer: token)).Body.GetProperty("licenseTier").GetString());
        Assert.Equal(200, (await cloud.SendAsync(HttpMethod.Post, $"/api/admin/licenses/{id}/approve", new { }, await cloud.AdminTokenAsync())).Status);
        Assert.Equal("Enterprise", (await cloud.SendAsync(HttpMethod.Get, "/api/auth/me", bearer: token)).Body.GetProperty("licenseTier").GetString());
    }

    [Fact]
    public async Task Tier_defaults_are_seeded_and_read()
    {
        using var scope = cloud.App.Services.CreateScope();
        var rows = await scope.ServiceProvider.GetRequiredService<LicenseTierDefaultsService>().GetAllAsync();
        // Exactly three tiers are seeded.
        Assert.Equal(3, rows.Count);
        var (s, tiers) = await cloud.SendAsync(HttpMethod.Get, "/api/auth/license-tiers");
        Assert.Equal(200, s);
        // The public tiers endpoint must report the same agent caps as the seeded rows.
        int Max(string id) => tiers.EnumerateArray().First(t => t.GetProperty("id").GetString() == id).GetProperty("maxAgents").GetInt32();
        Assert.Equal(rows.First(r => r.TierId == "Free").DefaultMaxAgents, Max("Free"));
        Assert.Equal(rows.First(r => r.TierId == "Pro").DefaultMaxAgents, Max("Pro"));
    }
}
