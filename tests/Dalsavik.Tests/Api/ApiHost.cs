using System.Net.Http.Headers;
using System.Text.Json;
using Dalsavik.Api.Data;
using Dalsavik.Api.Engine;
using Dalsavik.Api.Services.Cloud;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Dalsavik.Tests.Api;

/// <summary>
/// The Api as Program.BuildApp wires it, on 127.0.0.1 with a free port, in Development, with its
/// own data directory. The cloud control plane points at a closed loopback port.
/// </summary>
public sealed class ApiHost : IAsyncDisposable
{
    public string DataDir { get; } = Directory.CreateTempSubdirectory("dalsavik-api-").FullName;
    public WebApplication App { get; private set; } = null!;
    public HttpClient Http { get; private set; } = null!;

    // One Api at a time in this process: the program sets Serilog's static logger, so two hosts
    // running side by side would write into each other's activity logs.
    private static readonly SemaphoreSlim OneAtATime = new(1, 1);

    public static async Task<ApiHost> StartAsync(params string[] settings)
    {
        await OneAtATime.WaitAsync();
        try
        {
            var host = new ApiHost();
            var args = new List<string>
            {
                "--environment=Development", $"--contentRoot={host.DataDir}", "--urls=http://127.0.0.1:0",
                // Controllers are found from the application assembly, which under a test host is not the entry one.
                $"--applicationName={typeof(Dalsavik.Api.Program).Assembly.GetName().Name}",
                $"--Sqlite:Path={Path.Combine(host.DataDir, "dalsavik.db")}",
                "--Cloud:ControlPlaneUrl=http://127.0.0.1:9", "--Runtime:ControlPlaneUrl=http://127.0.0.1:9",
                "--CanBus:ForceSimulation=true", "--Zigbee2Mqtt:AutoStart=false", "--WorkflowAi:AllowBootstrapDownload=false",
                $"--Runtime:AgentLogsDirectory={Path.Combine(host.DataDir, "agent-logs")}",
                $"--Plugins:CustomDirectory={Path.Combine(host.DataDir, "plugins")}",
            };
            args.AddRange(settings.Select(s => "--" + s));
            host.App = Dalsavik.Api.Program.BuildApp(args.ToArray());
            host.App.Services.GetRequiredService<ITemplateRepository>();
            await host.App.StartAsync();
            host.Http = new HttpClient { BaseAddress = new Uri(host.App.Urls.First()), Timeout = TimeSpan.FromSeconds(30) };
            return host;
        }
        catch
        {
            OneAtATime.Release();
            throw;
        }
    }

    /// <summary>
    /// Adopts a cloud auth answer the way a cloud login does (CloudAuthMirror), and sends its token
    /// from then on. Real sign-in needs the cloud stand-in.
    /// </summary>
    public string SignIn(string userId, string role = "Admin", string approval = "Approved", string? pendingReason = null, string? ownerUserId = null)
    {
        var token = Guid.NewGuid().ToString("N");
        var body = JsonSerializer.Serialize(new
        {
            token, userId, displayName = userId, role, licenseTier = "Pro", licenseApprovalStatus = approval,
            licensePendingReason = pendingReason, ownerUserId, licenseExpiresAt = DateTime.UtcNow.AddDays(30).ToString("O"),
        });
        CloudAuthMirror.Adopt(App.Services.GetRequiredService<CloudMirroredSessionService>(),
            App.Services.GetRequiredService<CloudMirroredUserRegistry>(), body);
        Http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return token;
    }

    public async Task<JsonElement> JsonAsync(HttpResponseMessage resp)
    {
        var text = await resp.Content.ReadAsStringAsync();
        Assert.True(resp.IsSuccessStatusCode, $"{(int)resp.StatusCode}: {text}");
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await App.StopAsync();
        await App.DisposeAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(DataDir, recursive: true); } catch (IOException) { }
        OneAtATime.Release();
    }
}
