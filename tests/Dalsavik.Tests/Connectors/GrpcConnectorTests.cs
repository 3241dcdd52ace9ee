using System.Text.Json;
using Dalsavik.Core.Engine;
using Dalsavik.Stubs.GrpcEcho;
using Dalsavik.Tests.Engine;

namespace Dalsavik.Tests.Connectors;

/// <summary>grpc.call and the gRPC stream trigger against the stubs/GrpcEcho h2c server.</summary>
public class GrpcConnectorTests
{
    [Fact]
    public async Task Unary_call_returns_the_servers_answer_with_metadata()
    {
        await using var srv = await GrpcEchoServer.StartAsync();
        using var h = new EngineHarness();
        var ctx = await h.RunAsync(EngineHarness.Chain(("grpc.call", new()
        {
            ["endpoint"] = srv.Endpoint, ["useTls"] = "false", ["service"] = "shop.Orders", ["method"] = "Echo",
            ["requestPayload"] = "{\"orderId\":7}", ["metadata"] = "{\"x-tenant\":\"t1\"}",
        })));
        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        var resp = ctx.Out("n1").GetProperty("response");
        // The echo answer carries the service name, the request fields and the metadata sent.
        Assert.Equal("shop.Orders", resp.GetProperty("service").GetString());
        Assert.Equal(7, resp.GetProperty("echo").GetProperty("orderId").GetInt32());
        Assert.Equal("t1", resp.GetProperty("metadata").GetProperty("x-tenant").GetString());
    }

    [Fact]
    public async Task Stream_trigger_starts_a_run_per_server_message()
    {
        await using var srv = await GrpcEchoServer.StartAsync();
        using var h = new EngineHarness();
        var graph = JsonSerializer.Serialize(new
        {
            nodes = new[] { new { id = "t", position = new { x = 0, y = 0 }, data = new { nodeType = "trigger.grpc", label = "t", settings = new Dictionary<string, object>
            {
                ["endpoint"] = srv.Endpoint, ["useTls"] = "false", ["service"] = "shop.Events", ["method"] = "Count", ["requestPayload"] = "{\"count\":3}",
            } } } },
            edges = Array.Empty<object>(),
        });
        // The graph has only the trigger node; the first of the three messages asked for starts
        // the run.
        var ctx = await h.RunFromTriggerAsync(graph, TimeSpan.FromSeconds(10));
        Assert.NotNull(ctx);
        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        var stream = ctx.Out("t").GetProperty("stream");
        // The first message is numbered seq 1 of 3.
        Assert.Equal(1, stream.GetProperty("seq").GetInt32());
        Assert.Equal(3, stream.GetProperty("of").GetInt32());
    }

    [Fact]
    public async Task Unknown_method_and_refused_endpoint_fail()
    {
        await using var srv = await GrpcEchoServer.StartAsync();
        using var h = new EngineHarness();
        // An unknown method must dead-letter the run.
        var ctx = await h.RunOnceAsync(EngineHarness.Chain(("grpc.call", new() { ["endpoint"] = srv.Endpoint, ["useTls"] = "false", ["service"] = "shop.Orders", ["method"] = "Nope" })));
        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
        // A closed port must fail with the gRPC client's own error text.
        ctx = await h.RunOnceAsync(EngineHarness.Chain(("grpc.call", new() { ["endpoint"] = $"127.0.0.1:{WorkflowGraphs.ClosedPort()}", ["useTls"] = "false", ["service"] = "s", ["method"] = "Echo" })));
        Assert.Contains("Unable to complete the gRPC call", ctx.ErrorMessage);
    }
}
