using System.Text.Json;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Triggers;
using Microsoft.Extensions.DependencyInjection;
using Dalsavik.Tests.Engine;
using static Dalsavik.Tests.Connectors.AutomationTests;

namespace Dalsavik.Tests.Connectors;

/// <summary>prometheus.* against Debian's prometheus, which also serves its own /metrics as the scrape target.</summary>
public sealed class PrometheusTests : IDisposable
{
    private readonly string Dir = Directory.CreateTempSubdirectory("prom-").FullName;
    private readonly LocalServer _prom;
    private readonly EngineHarness _h = new();

    public PrometheusTests()
    {
        File.WriteAllText(Path.Combine(Dir, "prometheus.yml"), "global:\n  scrape_interval: 60s\n");
        _prom = new("prometheus", p => $"--config.file={Dir}/prometheus.yml --storage.tsdb.path={Dir}/data --web.listen-address=127.0.0.1:{p}");
    }
    public void Dispose() { _h.Dispose(); _prom.Dispose(); try { Directory.Delete(Dir, true); } catch (IOException) { } }

    [Fact]
    public async Task Query_scrape_and_alert_payload()
    {
        var server = $"http://127.0.0.1:{_prom.Port}";
        var alert = JsonSerializer.SerializeToElement(new
        {
            status = "firing",
            alerts = new[] { new { status = "firing", labels = new { alertname = "DiskFull", severity = "page" }, annotations = new { summary = "disk 97%" } } }
        });
        // Alertmanager posts to the generic webhook trigger; the run starts with the posted body.
        var webhook = _h.Services.GetServices<ITrigger>().Single(t => t.TypeId == "WebhookTrigger");
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var events = webhook.ListenAsync(new Dictionary<string, object> { ["token"] = "prom-alerts" }, cts.Token).GetAsyncEnumerator(cts.Token);
        var next = events.MoveNextAsync();
        Assert.True(_h.Services.GetRequiredService<IWebhookDispatcher>().Dispatch("prom-alerts", alert));
        Assert.True(await next);
        var ctx = await _h.RunAsync(EngineHarness.Chain(
            ("prometheus.alertTrigger", new()),
            ("prometheus.queryPromQL", new() { ["serverUrl"] = server, ["query"] = "6 * 7" }),
            ("prometheus.scrapeMetrics", new() { ["url"] = server + "/metrics" })), events.Current.Payload);
        await events.DisposeAsync();
        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        Assert.Equal("DiskFull", Out(ctx, "n1").GetProperty("alertName").GetString());
        var q = Out(ctx, "n2");
        Assert.Equal("scalar", q.GetProperty("resultType").GetString());
        Assert.Equal("42", q.GetProperty("result")[1].GetString());
        // The outputs the capabilities declare, which later steps reference by name.
        Assert.True(q.GetProperty("ok").GetBoolean());
        Assert.Equal("6 * 7", q.GetProperty("query").GetString());
        Assert.Contains("prometheus_build_info", Out(ctx, "n3").GetProperty("metrics").GetString());
        Assert.True(Out(ctx, "n3").GetProperty("ok").GetBoolean());
        Assert.Contains("prometheus_build_info", Out(ctx, "n3").GetProperty("raw").GetString());
    }

    [Fact]
    public async Task Invalid_query_is_rejected()
    {
        var ctx = await RunOnceAsync(_h, EngineHarness.Chain(("prometheus.queryPromQL",
            new() { ["serverUrl"] = $"http://127.0.0.1:{_prom.Port}", ["query"] = "sum(" })), new { });
        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
    }
}
