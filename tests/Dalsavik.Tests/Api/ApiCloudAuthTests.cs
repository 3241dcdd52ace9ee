using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Dalsavik.Tests.Cloud;

namespace Dalsavik.Tests.Api;

/// <summary>Auth, user administration and cloud status of the Api, proxied to the started cloud stand-in.</summary>
[Collection("cloud")]
public sealed class ApiCloudAuthTests(CloudStandInFixture cloud)
{
    /// <summary>
    /// Sends one request through the host's client and returns the status with the parsed body. The
    /// bearer header is set only when a token is given.
    /// </summary>
    private static async Task<(HttpStatusCode Status, JsonElement Body)> SendAsync(ApiHost api, HttpMethod method, string path, object? body = null, string? bearer = null)
    {
        using var req = new HttpRequestMessage(method, path);
        if (body is not null) req.Content = JsonContent.Create(body);
        if (bearer is not null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        using var resp = await api.Http.SendAsync(req);
        var text = await resp.Content.ReadAsStringAsync();
        // An empty or whitespace body is read as "{}", so callers can read properties without
        // checking. Clone gives an element that outlives the parsed document.
        return (resp.StatusCode, JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text).RootElement.Clone());
    }

    [Fact]
    public async Task Registration_stays_pending_until_approved_then_login_me_refresh_and_logout_work()
    {
        // Each test starts its own Api host against the one cloud fixture the "cloud" collection
        // shares. That collection keeps these tests from running in parallel with each other.
        await using var api = await ApiHost.StartAsync($"Cloud:ControlPlaneUrl={cloud.BaseUrl}");
        // A fresh GUID in the email keeps each registration unique on the shared cloud.
        var email = $"pro-{Guid.NewGuid():N}@example.test";
        var (status, reg) = await SendAsync(api, HttpMethod.Post, "/api/auth/register", new { email, password = "Passw0rd!x", licenseTier = "Pro" });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(reg.GetProperty("pendingApproval").GetBoolean());
        var (pending, _) = await SendAsync(api, HttpMethod.Post, "/api/auth/login", new { email, password = "Passw0rd!x" });
        // A registration waiting for approval is refused at login with 403, not 401.
        Assert.Equal(HttpStatusCode.Forbidden, pending);

        var id = await cloud.UserIdAsync(email);
        // Approval is sent straight to the cloud's admin endpoint with the cloud admin token,
        // bypassing the Api.
        Assert.Equal(200, (await cloud.SendAsync(HttpMethod.Post, $"/api/admin/licenses/{id}/approve", new { }, await cloud.AdminTokenAsync())).Status);
        var (ok, login) = await SendAsync(api, HttpMethod.Post, "/api/auth/login", new { email, password = "Passw0rd!x" });
        Assert.Equal(HttpStatusCode.OK, ok);
        var token = login.GetProperty("token").GetString();
        var (_, me) = await SendAsync(api, HttpMethod.Get, "/api/auth/me", bearer: token);
        Assert.Equal(id, me.GetProperty("userId").GetString());
        Assert.Equal("Approved", me.GetProperty("licenseApprovalStatus").GetString());
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(api, HttpMethod.Get, "/api/workflows", bearer: token)).Status);

        // Refresh takes only the refresh token in the body, with no bearer header. The token it
        // returns must differ from the old one.
        var (_, refreshed) = await SendAsync(api, HttpMethod.Post, "/api/auth/refresh", new { refreshToken = login.GetProperty("refreshToken").GetString() });
        var newToken = refreshed.GetProperty("token").GetString();
        Assert.NotEqual(token, newToken);
        Assert.Equal(id, (await SendAsync(api, HttpMethod.Get, "/api/auth/me", bearer: newToken)).Body.GetProperty("userId").GetString());

        Assert.Equal(HttpStatusCode.OK, (await SendAsync(api, HttpMethod.Post, "/api/auth/logout", bearer: newToken)).Status);
        // Once logged out, the same token gets 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await SendAsync(api, HttpMethod.Get, "/api/auth/me", bearer: newToken)).Status);
    }

    [Fact]
    public async Task Admin_lists_creates_and_deactivates_users_and_revokes_a_session()
    {
        await using var api = await ApiHost.StartAsync($"Cloud:ControlPlaneUrl={cloud.BaseUrl}");
        // The admin account comes from the cloud fixture, and its Api token is what the user and
        // session endpoints accept.
        var (_, admin) = await SendAsync(api, HttpMethod.Post, "/api/auth/login",
            new { email = CloudStandInFixture.AdminEmail, password = CloudStandInFixture.AdminPassword });
        var adminToken = admin.GetProperty("token").GetString();

        var email = $"sub-{Guid.NewGuid():N}@example.test";
        var (created, user) = await SendAsync(api, HttpMethod.Post, "/api/users", new { email, password = "Passw0rd!x", role = "Operator" }, adminToken);
        Assert.Equal(HttpStatusCode.OK, created);
        var userId = user.GetProperty("userId").GetString();
        var (_, list) = await SendAsync(api, HttpMethod.Get, "/api/users", bearer: adminToken);
        Assert.Contains(list.EnumerateArray(), u => u.GetProperty("email").GetString() == email);

        var (_, login) = await SendAsync(api, HttpMethod.Post, "/api/auth/login", new { email, password = "Passw0rd!x" });
        var userToken = login.GetProperty("token").GetString()!;
        var (_, sessions) = await SendAsync(api, HttpMethod.Get, "/api/sessions", bearer: adminToken);
        // A listed session id equals the user's bearer token, so the same value names the session
        // to delete.
        Assert.Contains(sessions.EnumerateArray(), s => s.GetProperty("sessionId").GetString() == userToken);
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(api, HttpMethod.Delete, $"/api/sessions/{userToken}", bearer: adminToken)).Status);
        // Revoking the session rejects its token at once.
        Assert.Equal(HttpStatusCode.Unauthorized, (await SendAsync(api, HttpMethod.Get, "/api/auth/me", bearer: userToken)).Status);

        Assert.Equal(HttpStatusCode.OK, (await SendAsync(api, HttpMethod.Delete, $"/api/users/{userId}", bearer: adminToken)).Status);
        // A deactivated user gets 403 at login, the same status as a pending registration.
        Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(api, HttpMethod.Post, "/api/auth/login", new { email, password = "Passw0rd!x" })).Status);
    }

    [Fact]
    public async Task Cloud_status_and_version_come_from_the_stand_in()
    {
        // This host is disposed at the end of the block, before a second host without a cloud URL
        // starts.
        await using (var api = await ApiHost.StartAsync($"Cloud:ControlPlaneUrl={cloud.BaseUrl}"))
        {
            var (_, status) = await SendAsync(api, HttpMethod.Get, "/api/cloud/status");
            Assert.True(status.GetProperty("connected").GetBoolean(), status.GetRawText());
            var (vs, version) = await SendAsync(api, HttpMethod.Get, "/api/version/latest");
            Assert.Equal(HttpStatusCode.OK, vs);
            // The latest version must equal the assembly version of the referenced cloud services
            // library.
            Assert.Equal(typeof(Dalsavik.Cloud.Services.CloudSessionService).Assembly.GetName().Version!.ToString(), version.GetProperty("version").GetString());
        }

        // Without Cloud:ControlPlaneUrl the status endpoint still answers and reports the cloud
        // unreachable.
        await using var down = await ApiHost.StartAsync();
        var (_, off) = await SendAsync(down, HttpMethod.Get, "/api/cloud/status");
        Assert.False(off.GetProperty("reachable").GetBoolean());
    }
}
