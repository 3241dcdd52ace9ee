using Dalsavik.Cloud.Data;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Templates;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Dalsavik.Tests.Cloud;

/// <summary>Maintenance sweep, metrics and the template catalog of the started stand-in.</summary>
[Collection("cloud")]
public sealed class CloudPlatformTests(CloudStandInFixture cloud)
{
    [Fact]
    public async Task Maintenance_expires_stale_commands_metrics_are_ingested_and_queried_and_templates_are_cloud_filtered()
    {
        var (email, _) = await cloud.RegisterAsync("Free");
        using var scope = cloud.App.Services.CreateScope();
        var sp = scope.ServiceProvider;
        var db = sp.GetRequiredService<DalsavikCloudDbContext>();

        // Maintenance (every 2 s in the fixture): an unclaimed command older than 5 minutes expires, a fresh one stays.
        var stale = new CommandQueue { InstanceId = "agent-m", CommandType = "Pause", CreatedAt = DateTime.UtcNow.AddMinutes(-10) };
        var fresh = new CommandQueue { InstanceId = "agent-m", CommandType = "Resume", CreatedAt = DateTime.UtcNow };
        db.CommandQueue.AddRange(stale, fresh);
        await db.SaveChangesAsync();
        string? result = null;
        // Polls for up to 50 × 200 ms = 10 s, which spans several 2 s maintenance sweeps. Result
        // stays null until the stale command has been expired.
        for (var i = 0; i < 50 && result is null; i++)
        {
            await Task.Delay(200);
            result = await db.CommandQueue.AsNoTracking().Where(c => c.Id == stale.Id).Select(c => c.Result).SingleAsync();
        }
        Assert.Contains("expired", result);
        // The fresh command must still be unclaimed after those same sweeps.
        Assert.Null(await db.CommandQueue.AsNoTracking().Where(c => c.Id == fresh.Id).Select(c => c.PickedUpAt).SingleAsync());

        var token = (await cloud.LoginAsync(email, "Passw0rd!x")).GetProperty("token").GetString();
        var t0 = DateTime.UtcNow.AddMinutes(-1);
        Assert.Equal(200, (await cloud.SendAsync(HttpMethod.Post, "/api/metrics/samples", new object[]
        {
            new { name = "line.temp", value = 20, unit = "C", agentId = "a1", timestampUtc = t0 },
            new { name = "line.temp", value = 30, unit = "C", agentId = "a1", timestampUtc = t0.AddSeconds(10) },
            new { name = "line.temp", value = 99, unit = "C", agentId = "a2", timestampUtc = t0.AddSeconds(20) }
        }, token)).Status);
        var (_, series) = await cloud.SendAsync(HttpMethod.Get, "/api/metrics/query?name=line.temp&agentId=a1", bearer: token);
        Assert.Equal("C", series.GetProperty("unit").GetString());
        // The two a1 samples, 20 and 30, come back as one point of 25. The a2 sample of 99 is
        // excluded by the agentId filter.
        Assert.Equal(25, series.GetProperty("points")[0].GetProperty("value").GetDouble());
        // The admin's query returns no points, so samples stay with the account that posted them.
        Assert.Empty((await cloud.SendAsync(HttpMethod.Get, "/api/metrics/query?name=line.temp", bearer: await cloud.AdminTokenAsync())).Body.GetProperty("points").EnumerateArray());

        // The catalog only offers templates whose nodes the cloud registry holds.
        var catalog = sp.GetRequiredService<ITemplateCatalog>();
        var registry = sp.GetRequiredService<INodeRegistry>();
        // First throws if every built-in template is cloud-ready, so this needs at least one
        // template that runs only on-premises.
        var onPremOnly = BuiltInTemplates.All.First(t => !t.IsAvailableInCloud(registry));
        Assert.Null(await catalog.GetByIdAsync(onPremOnly.Id, cloudOnly: true));
        // An empty query with cloudOnly set must return nothing but cloud-ready entries.
        Assert.All(await catalog.SearchAsync("", cloudOnly: true, maxResults: 20), e => Assert.True(e.CloudReady));
    }
}
