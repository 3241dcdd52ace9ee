using System.Text.Json;
using Confluent.Kafka;
using Dalsavik.Core.Engine;
using Dalsavik.Stubs.KafkaMockCluster;
using Dalsavik.Tests.Engine;

namespace Dalsavik.Tests.Connectors;

/// <summary>
/// Kafka nodes and trigger against stubs/KafkaMockCluster (librdkafka's mock cluster on 127.0.0.1; Debian has no
/// Kafka broker). kafka.createTopic is not run: the mock cluster does not serve CreateTopics.
/// </summary>
public class KafkaConnectorTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own mock cluster.
    /// </summary>
    private readonly KafkaMockCluster _kafka = new();
    public void Dispose() => _kafka.Dispose();

    [Fact]
    public async Task Produced_message_is_consumed_by_the_next_node()
    {
        var topic = $"orders-{Guid.NewGuid():N}";
        using var h = new EngineHarness();
        var ctx = await h.RunApprovedAsync(EngineHarness.Chain(
            ("kafka.produce", new() { ["bootstrapServers"] = _kafka.BootstrapServers, ["topic"] = topic, ["key"] = "k7", ["value"] = "{\"order\":7}" }),
            ("kafka.consume", new() { ["bootstrapServers"] = _kafka.BootstrapServers, ["topic"] = topic, ["groupId"] = $"g-{Guid.NewGuid():N}", ["timeoutMs"] = "15000" })));

        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        Assert.True(ctx.Out("n1").GetProperty("sent").GetBoolean());
        var got = ctx.Out("n2");
        Assert.Equal("k7", got.GetProperty("key").GetString());
        Assert.Equal(7, got.GetProperty("value").GetProperty("order").GetInt32());
    }

    [Fact]
    public async Task Kafka_trigger_starts_a_run_for_a_message()
    {
        var topic = $"events-{Guid.NewGuid():N}";
        using var h = new EngineHarness();
        var graph = WorkflowGraphs.Graph([("t", "trigger.kafka", new { bootstrapServers = _kafka.BootstrapServers, topic, groupId = $"g-{Guid.NewGuid():N}" })]);
        // The message is produced before the trigger starts, so a new group must read it from the
        // start of the topic.
        using (var producer = new ProducerBuilder<string, string>(new ProducerConfig { BootstrapServers = _kafka.BootstrapServers }).Build())
            await producer.ProduceAsync(topic, new Message<string, string> { Key = "door", Value = "{\"open\":true}" });
        // Returns null if no run starts within 20 seconds.
        var ctx = await h.RunFromTriggerAsync(graph, TimeSpan.FromSeconds(20));

        Assert.NotNull(ctx);
        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        var evt = ctx.Out("t");
        Assert.Equal("door", evt.GetProperty("key").GetString());
        Assert.True(evt.GetProperty("value").GetProperty("open").GetBoolean());
    }

    [Fact]
    public async Task Missing_topic_and_empty_topic_fail()
    {
        using var h = new EngineHarness();
        // The topic was never created, so consume fails instead of timing out.
        var ctx = await h.RunOnceAsync(EngineHarness.Chain(("kafka.consume", new()
            { ["bootstrapServers"] = _kafka.BootstrapServers, ["topic"] = $"absent-{Guid.NewGuid():N}", ["groupId"] = "g", ["timeoutMs"] = "1500" })));
        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
        Assert.Contains("Unable to consume from Kafka", ctx.ErrorMessage);
        // The first consume takes the only message, so the second in the same group has nothing
        // left and times out.
        ctx = await h.RunOnceAsync(EngineHarness.Chain(
            ("kafka.produce", new() { ["bootstrapServers"] = _kafka.BootstrapServers, ["topic"] = "quiet", ["value"] = "x" }),
            ("kafka.consume", new() { ["bootstrapServers"] = _kafka.BootstrapServers, ["topic"] = "quiet", ["groupId"] = "late", ["timeoutMs"] = "1500" }),
            ("kafka.consume", new() { ["bootstrapServers"] = _kafka.BootstrapServers, ["topic"] = "quiet", ["groupId"] = "late", ["timeoutMs"] = "1500" })));
        Assert.Contains("Timeout: no Kafka message", ctx.ErrorMessage);
        // No topic, so validation fails before any call.
        ctx = await h.RunOnceAsync(EngineHarness.Chain(("kafka.produce", new() { ["bootstrapServers"] = _kafka.BootstrapServers, ["value"] = "x" })));
        Assert.Contains("Topic is required", ctx.ErrorMessage);
    }
}
