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
        for (var i = 0; i < 50 && result is null; i++)
        {
            await Task.Delay(200);
            result = await db.CommandQueue.AsNoTracking().Where(c => c.Id == stale.Id).Select(c => c.Result).SingleAsync();
        }
        Assert.Contains("expired", result);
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
        Assert.Equal(25, series.GetProperty("points")[0].GetProperty("value").GetDouble());
        Assert.Empty((await cloud.SendAsync(HttpMethod.Get, "/api/metrics/query?name=line.temp", bearer: await cloud.AdminTokenAsync())).Body.GetProperty("points").EnumerateArray());

        // The catalog only offers templates whose nodes the cloud registry holds.
        var catalog = sp.GetRequiredService<ITemplateCatalog>();
        var registry = sp.GetRequiredService<INodeRegistry>();
        var onPremOnly = BuiltInTemplates.All.First(t => !t.IsAvailableInCloud(registry));
        Assert.Null(await catalog.GetByIdAsync(onPremOnly.Id, cloudOnly: true));
        Assert.All(await catalog.SearchAsync("", cloudOnly: true, maxResults: 20), e => Assert.True(e.CloudReady));
    }

    [Fact]
    public async Task Migrate_adds_the_previous_key_columns_to_a_database_at_the_two_earlier_migrations()
    {
        var csb = new MySqlConnector.MySqlConnectionStringBuilder(Environment.GetEnvironmentVariable("DALSAVIK_CLOUD_TEST_DB")
            ?? "Server=127.0.0.1;Port=3306;Database=dalsavik_cloud_test;User=dalsavik_cloud;Password=dalsavik_cloud");
        csb.Database += "_migrate";
        await using var sp = new ServiceCollection().AddDalsavikCloudData(csb.ConnectionString).BuildServiceProvider();
        var db = sp.CreateScope().ServiceProvider.GetRequiredService<DalsavikCloudDbContext>();
        await db.Database.EnsureDeletedAsync();
        await db.Database.EnsureCreatedAsync();
        // The schema as the two earlier migrations left it: both recorded, the previous-key columns not there yet.
        await db.Database.ExecuteSqlRawAsync("""
            ALTER TABLE RuntimeInstances DROP COLUMN PreviousApiKeyHash, DROP COLUMN PreviousApiKeyExpiresAt;
            CREATE TABLE __EFMigrationsHistory (MigrationId varchar(150) PRIMARY KEY, ProductVersion varchar(32) NOT NULL);
            INSERT INTO __EFMigrationsHistory VALUES ('20260608120000_AddLicenseApprovalStatus', '9.0.23'), ('20260608140000_AddLicenseTierDefaultsAndPendingReason', '9.0.23')
            """);
        await db.Database.MigrateAsync();
        Assert.Equal(0, await db.RuntimeInstances.CountAsync(i => i.PreviousApiKeyExpiresAt != null));
        await db.Database.EnsureDeletedAsync();
    }
}
