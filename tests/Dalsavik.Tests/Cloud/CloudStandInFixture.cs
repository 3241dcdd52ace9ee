using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Dalsavik.Stubs.DalsavikCloud;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;

namespace Dalsavik.Tests.Cloud;

/// <summary>
/// Starts the cloud stand-in (stubs/DalsavikCloud) on a free 127.0.0.1 port over a fresh MariaDB
/// database (DALSAVIK_CLOUD_TEST_DB, default dalsavik_cloud_test on 127.0.0.1:3306).
/// </summary>
public sealed class CloudStandInFixture : IAsyncLifetime
{
    public const string AdminEmail = "admin@platform.example";
    /// <summary>
    /// Seeded through AdminSeed:Password below, so AdminTokenAsync can always log in.
    /// </summary>
    public const string AdminPassword = "Admin-Pass-123!";
    public WebApplication App { get; private set; } = null!;
    public HttpClient Http { get; private set; } = null!;
    public string BaseUrl { get; private set; } = "";

    public async Task InitializeAsync()
    {
        var conn = Environment.GetEnvironmentVariable("DALSAVIK_CLOUD_TEST_DB")
                   ?? "Server=127.0.0.1;Port=3306;Database=dalsavik_cloud_test;User=dalsavik_cloud;Password=dalsavik_cloud";
        var csb = new MySqlConnectionStringBuilder(conn);
        var database = csb.Database;
        // The server connection is opened without a database, which may not exist yet. The drop
        // gives every test run an empty schema.
        csb.Database = "";
        await using (var c = new MySqlConnection(csb.ConnectionString))
        {
            await c.OpenAsync();
            await using var cmd = new MySqlCommand($"DROP DATABASE IF EXISTS `{database}`", c);
            await cmd.ExecuteNonQueryAsync();
        }

        // Port 0 lets the OS pick a free port, which is read back after the start. The 1 s
        // scheduler and 2 s maintenance intervals keep the polling tests inside their 10–20 s
        // loops. WorkflowAi is disabled so no model is loaded.
        App = await DalsavikCloudHost.BuildAsync(
        [
            "--urls=http://127.0.0.1:0",
            $"--ConnectionStrings:Cloud={conn}",
            "--Cloud:EncryptionKey=cloud-stand-in-test",
            $"--AdminSeed:Password={AdminPassword}",
            "--Scheduler:PollIntervalSeconds=1",
            "--Maintenance:IntervalSeconds=2",
            "--WorkflowAi:Enabled=false",
            "--WorkflowAi:AllowBootstrapDownload=false",
            $"--Cloud:AgentLogsDirectory={Directory.CreateTempSubdirectory("dalsavik-cloud-logs-").FullName}",
            "--Logging:LogLevel:Default=Warning",
            "--Logging:LogLevel:Microsoft.EntityFrameworkCore=None"
        ]);
        await App.StartAsync();
        // The address holds the bound port only after StartAsync.
        BaseUrl = App.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Http = new HttpClient { BaseAddress = new Uri(BaseUrl) };
    }

    public async Task DisposeAsync()
    {
        Http.Dispose();
        // The host is stopped before it is disposed.
        await App.StopAsync();
        await App.DisposeAsync();
    }

    /// <summary>Sends JSON with an optional bearer token; returns status and parsed body.</summary>
    public async Task<(int Status, JsonElement Body)> SendAsync(HttpMethod method, string path, object? body = null, string? bearer = null)
    {
        using var req = new HttpRequestMessage(method, path);
        if (body is not null) req.Content = JsonContent.Create(body);
        if (bearer is not null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        using var resp = await Http.SendAsync(req);
        var text = await resp.Content.ReadAsStringAsync();
        // An empty body is parsed as {} so callers can always read Body. Clone detaches the
        // element from its document.
        return ((int)resp.StatusCode, JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text).RootElement.Clone());
    }

    public async Task<JsonElement> LoginAsync(string email, string password)
    {
        var (status, body) = await SendAsync(HttpMethod.Post, "/api/auth/login", new { email, password });
        Assert.True(status == 200, $"login {email}: {status} {body}");
        return body;
    }

    public async Task<string> AdminTokenAsync() => (await LoginAsync(AdminEmail, AdminPassword)).GetProperty("token").GetString()!;

    /// <summary>Registers a user of the tier; Pro/Enterprise are approved by the admin through the stand-in.</summary>
    public async Task<(string Email, string UserId)> RegisterAsync(string tier, bool approve = true)
    {
        // The Guid suffix keeps each email unique across tests that share the one database.
        var email = $"{tier.ToLowerInvariant()}-{Guid.NewGuid():N}@example.test";
        var (status, body) = await SendAsync(HttpMethod.Post, "/api/auth/register", new { email, password = "Passw0rd!x", licenseTier = tier });
        Assert.True(status == 200, $"register: {status} {body}");
        var id = await UserIdAsync(email);
        // Approval happens only when the response reports pendingApproval as true. A missing
        // property counts as not pending.
        if (approve && body.TryGetProperty("pendingApproval", out var p) && p.GetBoolean())
            Assert.Equal(200, (await SendAsync(HttpMethod.Post, $"/api/admin/licenses/{id}/approve", new { }, await AdminTokenAsync())).Status);
        return (email, id);
    }

    /// <summary>Provisions an instance as CloudExportClient does, then reports its heartbeat as a running agent would.</summary>
    public async Task<(int Status, JsonElement Body)> ProvisionOnlineAsync(string token, string displayName)
    {
        var r = await SendAsync(HttpMethod.Post, "/api/instances",
            new { displayName, workflowId = 7, generateApiKeyIfMissing = true, rotateApiKey = true }, token);
        // The heartbeat is sent only when provisioning succeeded.
        if (r.Status == 200) await ReportHeartbeatAsync(r.Body.GetProperty("apiKey").GetString()!);
        return r;
    }

    /// <summary>Agents that never reported are purged when the plan's slots are counted; this reports one heartbeat with the instance's API key, as an exported Runtime does.</summary>
    public async Task ReportHeartbeatAsync(string apiKey)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, "/api/agents/heartbeat") { Content = JsonContent.Create(new { agentId = "runtime", status = "Idle" }) };
        req.Headers.Add("X-Agent-Token", apiKey);
        using var resp = await Http.SendAsync(req);
        Assert.True(resp.IsSuccessStatusCode, await resp.Content.ReadAsStringAsync());
    }

    public async Task<string> UserIdAsync(string email)
    {
        var (_, users) = await SendAsync(HttpMethod.Get, "/api/users", bearer: await AdminTokenAsync());
        // First throws if the email is not listed.
        return users.EnumerateArray().First(u => u.GetProperty("email").GetString() == email).GetProperty("userId").GetString()!;
    }
}

/// <summary>
/// Every class in the "cloud" collection shares this one fixture, so they run one after another
/// against the same host and database.
/// </summary>
[CollectionDefinition("cloud")]
public sealed class CloudCollection : ICollectionFixture<CloudStandInFixture>;
