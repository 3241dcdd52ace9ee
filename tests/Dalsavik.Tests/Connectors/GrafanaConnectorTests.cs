using Dalsavik.Core.Engine;
using Dalsavik.Tests.Engine;
using Stubs.Grafana;

namespace Dalsavik.Tests.Connectors;

public class GrafanaConnectorTests
{
    private static Dictionary<string, object?> Conn(GrafanaStubServer g, string key = "glsa_test") =>
        new() { ["url"] = g.BaseUrl, ["authMode"] = "apikey", ["apiKey"] = key };

    [Fact]
    public async Task DashboardSnapshotAnnotationPushAndQuery_AgainstGrafanaApi()
    {
        await using var g = await GrafanaStubServer.StartAsync("glsa_test");
        using var h = new EngineHarness();
        var ctx = await h.RunAsync(EngineHarness.Chain(
            ("grafana.grafanaDashboard", new(Conn(g)) { ["dashboardJson"] = "{\"uid\":\"plant\",\"title\":\"Plant Floor\",\"panels\":[]}" }),
            ("grafana.grafanaSnapshot", new(Conn(g)) { ["dashboardUid"] = "plant", ["name"] = "daily", ["expires"] = "600" }),
            ("grafana.grafanaAnnotation", new(Conn(g)) { ["dashboardUid"] = "plant", ["text"] = "Boiler serviced", ["tags"] = "maint, boiler" }),
            ("grafana.grafanaPushMetrics", new(Conn(g)) { ["metricName"] = "boiler_temp", ["value"] = "71.5", ["labels"] = "{\"site\":\"north\"}" }),
            ("grafana.grafanaPushMetrics", new(Conn(g)) { ["metricName"] = "boiler_temp", ["value"] = "60", ["labels"] = "{\"site\":\"south\"}" }),
            ("grafana.grafanaQuery", new(Conn(g)) { ["datasourceUid"] = GrafanaStubServer.DatasourceUid, ["query"] = "boiler_temp{site=\"north\"}" })));

        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        Assert.Equal("/d/plant/plant-floor", ctx.Out("n1").GetProperty("url").GetString());
        var snapKey = ctx.Out("n2").GetProperty("key").GetString()!;
        Assert.Equal("Plant Floor", (string?)g.Snapshots[snapKey]["dashboard"]!["title"]);
        Assert.Equal(600, (int)g.Snapshots[snapKey]["expires"]!);
        var note = Assert.Single(g.Annotations);
        Assert.Equal("plant", (string?)note["dashboardUID"]);
        Assert.Equal("boiler", (string?)note["tags"]![1]);
        var values = ctx.Out("n6").GetProperty("results").GetProperty("A").GetProperty("frames")[0].GetProperty("data").GetProperty("values");
        Assert.Equal(71.5, Assert.Single(values[1].EnumerateArray()).GetDouble());
    }

    [Fact]
    public async Task PushAndAnnotation_KeepTheUrlPathPrefix()
    {
        await using var g = await GrafanaStubServer.StartAsync("glsa_test", pathBase: "/grafana");
        using var h = new EngineHarness();
        var conn = Conn(g);
        conn["url"] = g.BaseUrl + "/grafana";
        var ctx = await h.RunOnceAsync(EngineHarness.Chain(
            ("grafana.grafanaPushMetrics", new(conn) { ["metricName"] = "boiler_temp", ["value"] = "70" }),
            ("grafana.grafanaAnnotation", new(conn) { ["text"] = "Boiler serviced" })));
        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        Assert.Equal(70, Assert.Single(g.Points).Value);
        Assert.Single(g.Annotations);
    }

    [Fact]
    public async Task SnapshotOfUnknownDashboard_FailsTheRun()
    {
        await using var g = await GrafanaStubServer.StartAsync("glsa_test");
        using var h = new EngineHarness();
        var ctx = await h.RunOnceAsync(EngineHarness.Chain(("grafana.grafanaSnapshot", new(Conn(g)) { ["dashboardUid"] = "nope" })));
        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
        Assert.Contains("not found", ctx.ErrorMessage);
        Assert.Empty(g.Snapshots);
    }
}
