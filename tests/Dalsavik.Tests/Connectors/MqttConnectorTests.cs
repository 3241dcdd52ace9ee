using Dalsavik.Core.Engine;
using Dalsavik.Tests.Engine;

namespace Dalsavik.Tests.Connectors;

/// <summary>mqtt.publish / mqtt.subscribe against the Debian mosquitto broker on 127.0.0.1:1883.</summary>
public class MqttConnectorTests
{
    [Fact]
    public async Task Publish_then_subscribe_receives_the_merged_payload()
    {
        using var harness = new EngineHarness();
        var topic = $"dalsavik/test/{Guid.NewGuid():N}";
        // retain=true keeps the message on the broker, so the subscribe step still receives it
        // even though it connects after the publish.
        var graph = EngineHarness.Chain(
            ("mqtt.publish", new() { ["host"] = "127.0.0.1", ["port"] = "1883", ["topic"] = topic, ["payload"] = "{\"unit\":\"C\"}", ["retain"] = "true", ["qos"] = "1" }),
            ("mqtt.subscribe", new() { ["host"] = "127.0.0.1", ["port"] = "1883", ["topic"] = topic, ["timeoutMs"] = "3000" }));

        var ctx = await harness.RunAsync(graph, new { temp = 21.5 });

        Assert.True(ctx.State == WorkflowRunState.Completed, ctx.ErrorMessage);
        var received = ctx.Out("n2");
        Assert.Equal(topic, received.GetProperty("topic").GetString());
        Assert.Equal("C", received.GetProperty("payload").GetProperty("unit").GetString());
        // temp comes from the run input, not from the published JSON, which shows the input was
        // merged into the received payload.
        Assert.Equal(21.5, received.GetProperty("payload").GetProperty("temp").GetDouble());
    }

    [Fact]
    public async Task Publish_to_a_refused_port_fails_the_run()
    {
        using var harness = new EngineHarness();
        // Port 1 on loopback is expected to refuse the connection, so the publish fails fast.
        var graph = EngineHarness.Chain(("mqtt.publish", new() { ["host"] = "127.0.0.1", ["port"] = "1", ["topic"] = "x" }));

        var ctx = await harness.RunOnceAsync(graph);

        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
        Assert.Contains("MQTT publish failed", ctx.ErrorMessage);
    }
}
