using System.Text.Json;
using Dalsavik.Api.Data;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Metrics;
using Dalsavik.Tests.Engine;
using Microsoft.Extensions.DependencyInjection;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Tests.Connectors;

public class MetricsConnectorTests
{
    // The store as the Runtime registers it (030 Program.cs).
    private static EngineHarness Harness() => new(s =>
    {
        s.AddSingleton(new MetricBufferOptions());
        s.AddSingleton<MetricBuffer>();
        s.AddSingleton<IMetricStore, SqliteMetricStore>();
    });

    // Metric steps are Observability: the engine starts them without awaiting; wait for their audit lines.
    private static async Task WaitForStepsAsync(ExecutionContext ctx, int count)
    {
        // Polls at most 100 times at 50 ms, about 5 s. It returns quietly when time runs out, so a
        // step that is too slow shows up as a failed assertion further down.
        for (var i = 0; i < 100 && ctx.AuditLog.ToArray().Count(a => a.Action == "ObservabilityStep") < count; i++)
            await Task.Delay(50);
    }

    [Fact]
    public async Task PublishPublishFieldAndDataset_LandInTheMetricStore()
    {
        using var h = Harness();
        var ctx = await h.RunAsync(EngineHarness.Chain(
            ("metrics.publishField", new() { ["name"] = "power", ["fieldPath"] = "payload.power" }),
            ("metrics.publish", new() { ["name"] = "energy", ["value"] = "12.5", ["unit"] = "kWh" }),
            ("metrics.publishDataset", new() { ["name"] = "docs", ["rowsJson"] = "[{\"id\":1},{\"id\":2}]" })),
            new { topic = "zigbee2mqtt/kitchen", payload = new { power = 4.5 } });
        // The three metric steps are not awaited by the engine. Waiting for all three audit lines
        // keeps the store from being read before they have written.
        await WaitForStepsAsync(ctx, 3);

        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        var store = h.Services.GetRequiredService<IMetricStore>();
        // Flush first so that samples still held in the MetricBuffer can be seen by
        // TakeUnsyncedAsync.
        await store.FlushAsync();
        var samples = await store.TakeUnsyncedAsync(10);
        Assert.Contains(samples, m => m.Name == "energy" && m.Value == 12.5 && m.Unit == "kWh");
        // The value 4.5 is read from payload.power, and the "kitchen" tag can only come from the
        // trigger topic.
        Assert.Contains(samples, m => m.Name == "power" && m.Value == 4.5 && m.TagsJson.Contains("kitchen"));
        var ds = await store.GetDatasetAsync("docs");
        Assert.Equal(2, JsonDocument.Parse(ds!.RowsJson).RootElement.GetArrayLength());
    }

    [Fact]
    public async Task Publish_NonNumericValue_StoresNothing()
    {
        using var h = Harness();
        var ctx = await h.RunAsync(EngineHarness.Chain(("metrics.publish", new() { ["name"] = "x", ["value"] = "abc" })));
        await WaitForStepsAsync(ctx, 1);

        // A value that is not a number still produces the step's audit line, with an empty Detail,
        // rather than failing the step.
        Assert.Contains(ctx.AuditLog, a => a.Action == "ObservabilityStep" && a.Detail == "");
        var store = h.Services.GetRequiredService<IMetricStore>();
        await store.FlushAsync();
        Assert.Empty(await store.TakeUnsyncedAsync(10));
    }
}
