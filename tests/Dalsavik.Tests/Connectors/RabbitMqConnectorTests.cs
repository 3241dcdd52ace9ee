using System.Text;
using Dalsavik.Core.Engine;
using Dalsavik.Tests.Engine;
using RabbitMQ.Client;

namespace Dalsavik.Tests.Connectors;

/// <summary>Needs Debian rabbitmq-server on 127.0.0.1:5672 (guest/guest).</summary>
public class RabbitMqConnectorTests
{
    private static Dictionary<string, object?> Conn() => new() { ["host"] = "127.0.0.1", ["port"] = "5672", ["username"] = "guest", ["password"] = "guest" };

    private static async Task<(IConnection, IChannel, string)> DeclareQueueAsync()
    {
        var conn = await new ConnectionFactory { HostName = "127.0.0.1" }.CreateConnectionAsync();
        var ch = await conn.CreateChannelAsync();
        // The queue name is unique per test and the queue is not auto-deleted, so it survives
        // between the steps' own connections. The finally blocks delete it.
        var q = (await ch.QueueDeclareAsync("dalsavik-test-" + Guid.NewGuid().ToString("N"), durable: false, exclusive: false, autoDelete: false)).QueueName;
        return (conn, ch, q);
    }

    [Fact]
    public async Task PublishThenConsume_RoundTripsThroughTheBroker()
    {
        var (conn, ch, q) = await DeclareQueueAsync();
        // The connection is disposed when the method ends, after the finally block has deleted the
        // queue through it.
        await using var _ = conn;
        try
        {
            using var h = new EngineHarness();
            // The second consume finds the queue empty and reports hasMessage false rather than
            // failing the run.
            var ctx = await h.RunAsync(EngineHarness.Chain(
                ("rabbitmq.publish", new(Conn()) { ["routingKey"] = q, ["message"] = "{\"temp\":21.5}" }),
                ("rabbitmq.consume", new(Conn()) { ["queue"] = q }),
                ("rabbitmq.consume", new(Conn()) { ["queue"] = q })));

            Assert.Equal(WorkflowRunState.Completed, ctx.State);
            // The payload comes back as the raw string, not as parsed JSON.
            Assert.Equal("{\"temp\":21.5}", ctx.Out("n2").GetProperty("payload").GetString());
            // The message goes through the default exchange with the queue name as its routing
            // key, so the key equals q.
            Assert.Equal(q, ctx.Out("n2").GetProperty("routingKey").GetString());
            Assert.False(ctx.Out("n3").GetProperty("hasMessage").GetBoolean());
        }
        finally { await ch.QueueDeleteAsync(q); }
    }

    [Fact]
    public async Task EventTrigger_StartsARunWithTheQueuedMessage()
    {
        var (conn, ch, q) = await DeclareQueueAsync();
        await using var _ = conn;
        try
        {
            // The message is already queued before the trigger starts listening; the empty
            // exchange name routes it to q by name.
            await ch.BasicPublishAsync("", q, Encoding.UTF8.GetBytes("{\"order\":7}"));
            using var h = new EngineHarness();
            var graph = TriggerHost.Graph("trigger.rabbitmq", new(Conn()) { ["queue"] = q });

            var ctx = await TriggerHost.RunFirstEventAsync(h, graph);

            Assert.Equal(WorkflowRunState.Completed, ctx.State);
            var start = ctx.Out("start");
            Assert.Equal(q, start.GetProperty("queue").GetString());
            // The trigger parses the message body as JSON, so order can be read as a number.
            Assert.Equal(7, start.GetProperty("message").GetProperty("order").GetInt32());
        }
        finally { await ch.QueueDeleteAsync(q); }
    }

    [Fact]
    public async Task Publish_ToRefusedPort_FailsTheRun()
    {
        using var h = new EngineHarness();
        // Port 1 on loopback refuses the connection, so the publish fails with the connector's own
        // message.
        var ctx = await h.RunOnceAsync(EngineHarness.Chain(("rabbitmq.publish", new() { ["host"] = "127.0.0.1", ["port"] = "1", ["routingKey"] = "q" })));
        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
        Assert.Contains("RabbitMQ publish failed", ctx.ErrorMessage);
    }
}
