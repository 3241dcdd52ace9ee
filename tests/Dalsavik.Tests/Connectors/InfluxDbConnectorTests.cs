using Dalsavik.Core.Engine;
using Dalsavik.Stubs.InfluxDbApi;
using Dalsavik.Tests.Engine;

namespace Dalsavik.Tests.Connectors;

/// <summary>influxdb.writePoint / writeLineProtocol / queryFlux against the InfluxDB 2 stand-in (stubs/InfluxDbApi).</summary>
public class InfluxDbConnectorTests
{
    private static Dictionary<string, object?> Conn(InfluxDbApiServer s, Dictionary<string, object?> more)
    {
        // Defaults first; entries in more overwrite them, as the wrong token below does.
        var d = new Dictionary<string, object?> { ["url"] = s.BaseUrl, ["token"] = s.Token, ["org"] = s.Org, ["bucket"] = "sensors" };
        foreach (var kv in more) d[kv.Key] = kv.Value;
        return d;
    }

    [Fact]
    public async Task Written_points_come_back_from_a_flux_mean()
    {
        await using var influx = await InfluxDbApiServer.StartAsync();
        // Writes go to this bucket, so it must exist first.
        influx.CreateBucket("sensors");
        using var harness = new EngineHarness();
        // Timestamps near now keep all points inside range(start: -1h).
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        var ctx = await harness.RunAsync(EngineHarness.Chain(
            ("influxdb.writePoint", Conn(influx, new() { ["measurement"] = "temperature", ["tags"] = "{\"room\":\"lab\"}", ["value"] = "21.5" })),
            ("influxdb.writeLineProtocol", Conn(influx, new() { ["precision"] = "ms",
                ["lineProtocol"] = $"temperature,room=lab value=23.5 {nowMs - 1000}\ntemperature,room=lab value=25.5 {nowMs - 500}\ntemperature,room=hall value=99 {nowMs}" })),
            ("influxdb.queryFlux", Conn(influx, new() {
                ["flux"] = "from(bucket: \"sensors\") |> range(start: -1h) |> filter(fn: (r) => r._measurement == \"temperature\" and r.room == \"lab\") |> mean()" }))));

        Assert.True(ctx.State == WorkflowRunState.Completed, ctx.ErrorMessage);
        // Tags are rendered into the line with no timestamp.
        Assert.Equal("temperature,room=lab value=21.5", ctx.Out("n1").GetProperty("lineProtocol").GetString());
        Assert.Equal(204, ctx.Out("n2").GetProperty("statusCode").GetInt32());
        var query = ctx.Out("n3");
        Assert.Equal(1, query.GetProperty("rowCount").GetInt32());
        Assert.Contains(",23.5,value,temperature,lab", query.GetProperty("data").GetString());
    }

    [Fact]
    public async Task A_rejected_token_fails_the_write()
    {
        await using var influx = await InfluxDbApiServer.StartAsync();
        influx.CreateBucket("sensors");
        using var harness = new EngineHarness();

        var ctx = await harness.RunOnceAsync(EngineHarness.Chain(("influxdb.writePoint",
            Conn(influx, new() { ["token"] = "wrong", ["measurement"] = "m", ["value"] = "1" }))));

        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
        Assert.Contains("InfluxDB write failed", ctx.ErrorMessage);
        // The rejected write must leave the bucket empty.
        Assert.Empty(influx.Buckets["sensors"]);
    }
}
