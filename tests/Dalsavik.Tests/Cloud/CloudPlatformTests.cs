using Dalsavik.Cloud.Data;
using Dalsavik.Cloud.Services;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Metrics;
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
        var (_, owner) = await cloud.RegisterAsync("Free");
        using var scope = cloud.App.Services.CreateScope();
        var sp = scope.ServiceProvider;
        var db = sp.GetRequiredService<DalsavikCloudDbContext>();

        // Maintenance (every 2 s in the fixture): an unclaimed command older than 5 minutes expires, a fresh one stays.
        var stale = new CommandQueue { InstanceId = "agent-m", CommandType = "Pause", CreatedAt = DateTime.UtcNow.AddMinutes(-10) };
        var fresh = new CommandQueue { InstanceId = "agent-m", CommandType = "Resume", CreatedAt = DateTime.UtcNow };
        db.CommandQueue.AddRange(stale, fresh);
        await db.SaveChangesAsync();
        string? result = null;
        for (var i = 0; i < 50 && result is null; i++)
        {
            await Task.Delay(200);
            result = await db.CommandQueue.AsNoTracking().Where(c => c.Id == stale.Id).Select(c => c.Result).SingleAsync();
        }
        Assert.Contains("expired", result);
        Assert.Null(await db.CommandQueue.AsNoTracking().Where(c => c.Id == fresh.Id).Select(c => c.PickedUpAt).SingleAsync());

        var metrics = sp.GetRequiredService<CloudMetricService>();
        var t0 = DateTime.UtcNow.AddMinutes(-1);
        await metrics.IngestAsync(owner,
        [
            new MetricSample { Name = "line.temp", Value = 20, Unit = "C", AgentId = "a1", TimestampUtc = t0 },
            new MetricSample { Name = "line.temp", Value = 30, Unit = "C", AgentId = "a1", TimestampUtc = t0.AddSeconds(10) },
            new MetricSample { Name = "line.temp", Value = 99, Unit = "C", AgentId = "a2", TimestampUtc = t0.AddSeconds(20) }
        ]);
        var series = await metrics.QueryAsync(owner, new MetricQueryRequest { Name = "line.temp", AgentId = "a1", FromUtc = t0.AddMinutes(-1), ToUtc = DateTime.UtcNow.AddMinutes(1), Aggregation = "AVG" });
        Assert.Equal("C", series!.Unit);
        Assert.Equal(25, series.Points.Single().Value);
        Assert.Empty((await metrics.QueryAsync("someone-else", new MetricQueryRequest { Name = "line.temp", FromUtc = t0.AddMinutes(-1), ToUtc = DateTime.UtcNow.AddMinutes(1) }))!.Points);

        // The catalog only offers templates whose nodes the cloud registry holds.
        var catalog = sp.GetRequiredService<ITemplateCatalog>();
        var registry = sp.GetRequiredService<INodeRegistry>();
        var onPremOnly = BuiltInTemplates.All.First(t => !t.IsAvailableInCloud(registry));
        Assert.Null(await catalog.GetByIdAsync(onPremOnly.Id, cloudOnly: true));
        Assert.All(await catalog.SearchAsync("", cloudOnly: true, maxResults: 20), e => Assert.True(e.CloudReady));
    }
}
