using System.Text.Json;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Dalsavik.Stubs.HttpEcho;
using Dalsavik.Tests.Engine;
using Microsoft.Extensions.DependencyInjection;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Tests.Connectors;

/// <summary>The automation.* logic nodes, each in a workflow run by the engine.</summary>
public sealed class AutomationTests : IDisposable
{
    private readonly ChildWorkflows _children = new();
    private readonly EngineHarness _h;

    public AutomationTests() => _h = new EngineHarness(s =>
    {
        // Both programs hand in a sub-workflow provider and the lazy engine.
        s.AddSingleton<ISubWorkflowProvider>(_children);
        s.AddSingleton(sp => new Lazy<IExecutionEngine>(() => sp.GetRequiredService<IExecutionEngine>()));
    });

    public void Dispose() => _h.Dispose();

    /// <summary>Runs with a single attempt per step, so an error path dead-letters at once.</summary>
    internal static Task<ExecutionContext> RunOnceAsync(EngineHarness h, string graph, object? payload) =>
        h.Engine.RunAsync(h.Engine.ParseWorkflow(graph), payload, new ExecutionPolicy { Retry = new RetryPolicy { MaxAttempts = 1 } });

    /// <summary>Runs the graph and approves each step that waits for an operator, as the Api's approve call does.</summary>
    internal static async Task<ExecutionContext> RunApprovedAsync(EngineHarness h, string graph, object? payload)
    {
        var ctx = await h.RunAsync(graph, payload);
        for (var i = 0; i < 10 && ctx.State == WorkflowRunState.AwaitingApproval; i++)
        {
            await h.Engine.ResumeAsync(ctx.RunId, ctx.PendingApprovalNodeId, "operator-1", operatorRole: "Admin");
            ctx = await h.Engine.ContinueAsync(h.Engine.ParseWorkflow(graph), ctx.RunId);
        }
        return ctx;
    }

    internal static JsonElement Out(ExecutionContext ctx, string nodeId) =>
        JsonSerializer.SerializeToElement(ctx.NodeOutputs[nodeId]);

    private static Dictionary<string, object?> S(params (string K, object? V)[] kv) => kv.ToDictionary(x => x.K, x => x.V);

    /// <summary>A chain in which every node also reads the trigger payload (an extra edge from start).</summary>
    internal static string FedFromStart(string chain)
    {
        var g = System.Text.Json.Nodes.JsonNode.Parse(chain)!;
        var edges = g["edges"]!.AsArray();
        foreach (var n in g["nodes"]!.AsArray().Skip(2))
            edges.Add(new System.Text.Json.Nodes.JsonObject { ["id"] = "s" + n!["id"], ["source"] = "start", ["target"] = n["id"]!.GetValue<string>() });
        return g.ToJsonString();
    }

    /// <summary>start → switch → three branch nodes on handles hot/cold/other.</summary>
    private static string SwitchGraph() => JsonSerializer.Serialize(new
    {
        nodes = new object[]
        {
            new { id = "start", data = new { nodeType = "trigger.manual", settings = new { } } },
            new { id = "sw", data = new { nodeType = "automation.switchCondition", settings = new {
                fieldPath = "temp", defaultId = "other",
                cases = "[{\"id\":\"hot\",\"operator\":\">\",\"caseValue\":\"30\"},{\"id\":\"cold\",\"operator\":\"<\",\"caseValue\":\"5\"}]" } } },
            new { id = "hot", data = new { nodeType = "automation.notification", settings = new { message = "hot {{temp}}" } } },
            new { id = "cold", data = new { nodeType = "automation.notification", settings = new { message = "cold" } } },
            new { id = "other", data = new { nodeType = "automation.notification", settings = new { message = "mild" } } },
        },
        edges = new object[]
        {
            new { id = "e0", source = "start", target = "sw" },
            new { id = "e1", source = "sw", target = "hot", sourceHandle = "hot" },
            new { id = "e2", source = "sw", target = "cold", sourceHandle = "cold" },
            new { id = "e3", source = "sw", target = "other", sourceHandle = "other" },
        }
    });

    [Fact]
    public async Task Condition_and_switch_choose_the_path()
    {
        var cond = EngineHarness.Chain(
            ("automation.condition", S(("fieldPath", "temp"), ("operator", ">"), ("compareValue", "20"))),
            ("automation.notification", S(("message", "too warm: {{temp}}"))));
        var pass = await _h.RunAsync(cond, new { temp = 25 });
        Assert.Equal(WorkflowRunState.Completed, pass.State);
        Assert.Equal("too warm: 25", Out(pass, "n2").GetProperty("message").GetString());
        var stop = await _h.RunAsync(cond, new { temp = 15 });
        Assert.Contains("n1", stop.BlockedNodeIds);
        Assert.False(stop.NodeOutputs.ContainsKey("n2"));

        var hot = await _h.RunAsync(SwitchGraph(), new { temp = 35 });
        Assert.Equal("hot 35", Out(hot, "hot").GetProperty("message").GetString());
        Assert.False(hot.NodeOutputs.ContainsKey("cold") || hot.NodeOutputs.ContainsKey("other"));
        var mild = await _h.RunAsync(SwitchGraph(), new { temp = 12 });
        Assert.True(mild.NodeOutputs.ContainsKey("other"));
        Assert.False(mild.NodeOutputs.ContainsKey("hot") || mild.NodeOutputs.ContainsKey("cold"));

        // A JSON false counts as false, and the conditions array uses the form's camelCase keys.
        var gate = await _h.RunAsync(EngineHarness.Chain(
            ("automation.condition", S(("fieldPath", "armed"), ("operator", "isFalse"))),
            ("automation.commandPreconditions", S(("conditions", "[{\"fieldPath\":\"temp\",\"operator\":\">\",\"compareValue\":\"20\"}]")))),
            new { armed = false, temp = 25 });
        Assert.Equal(WorkflowRunState.Completed, gate.State);
        Assert.True(Out(gate, "n2").GetProperty("passed").GetBoolean());
    }

    [Fact]
    public async Task Loop_and_for_each_iterate()
    {
        _children.Graphs[7] = EngineHarness.Chain(("automation.math", S(("operation", "multiply"), ("leftField", "n"), ("rightValue", "10"))));
        var ctx = await _h.RunAsync(EngineHarness.Chain(
            ("automation.loopWhile", S(("fieldPath", "left"), ("operator", ">"), ("compareValue", "0"), ("maxIterations", "3"))),
            ("automation.forEach", S(("inputField", "input.items"), ("childWorkflowId", "7"), ("itemField", "n")))),
            new { left = 2, items = new[] { 1, 2, 3 } });
        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        var loop = Out(ctx, "n1");
        Assert.False(loop.GetProperty("done").GetBoolean());
        Assert.Equal(1, loop.GetProperty("iteration").GetInt32());
        var each = Out(ctx, "n2");
        Assert.Equal(3, each.GetProperty("succeeded").GetInt32());
        var results = each.GetProperty("results").EnumerateArray().Select(r => r.GetProperty("result").GetProperty("result").GetDouble());
        Assert.Equal(new[] { 10.0, 20.0, 30.0 }, results);
    }

    [Fact]
    public async Task Sub_workflow_runs_its_child()
    {
        _children.Graphs[3] = EngineHarness.Chain(("automation.math", S(("operation", "add"), ("leftField", "a"), ("rightField", "b"))));
        var ctx = await _h.RunAsync(EngineHarness.Chain(("automation.subWorkflow", S(("childWorkflowId", "3"), ("outputMode", "childOutput")))), new { a = 4, b = 5 });
        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        Assert.Contains("9", Out(ctx, "n1").GetRawText());
    }

    [Fact]
    public async Task Parallel_split_and_join()
    {
        var graph = JsonSerializer.Serialize(new
        {
            nodes = new object[]
            {
                new { id = "start", data = new { nodeType = "trigger.manual", settings = new { } } },
                new { id = "split", data = new { nodeType = "automation.parallelSplit", settings = new { branchCount = "2" } } },
                new { id = "a", data = new { nodeType = "automation.math", settings = new { operation = "add", leftField = "payload.x", rightValue = "1", passThrough = "false" } } },
                new { id = "b", data = new { nodeType = "automation.math", settings = new { operation = "multiply", leftField = "payload.x", rightValue = "3", passThrough = "false" } } },
                new { id = "join", data = new { nodeType = "automation.parallelJoin", settings = new { splitNodeId = "split" } } },
            },
            edges = new object[]
            {
                new { id = "e0", source = "start", target = "split" },
                new { id = "e1", source = "split", target = "a" }, new { id = "e2", source = "split", target = "b" },
                new { id = "e3", source = "a", target = "join" }, new { id = "e4", source = "b", target = "join" },
            }
        });
        var ctx = await _h.RunAsync(graph, new { x = 4 });
        var join = Out(ctx, "join");
        Assert.True(join.GetProperty("synchronized").GetBoolean());
        var sums = join.GetProperty("result").GetProperty("branches").EnumerateArray().Select(b => b.GetProperty("result").GetDouble()).OrderBy(v => v);
        Assert.Equal(new[] { 5.0, 12.0 }, sums);
    }

    [Fact]
    public async Task Delay_and_wait_for_event_resumed_by_an_event()
    {
        var graph = EngineHarness.Chain(
            ("automation.delay", S(("delayMs", "150"))),
            ("automation.waitForEvent", S(("eventName", "door.open"))),
            ("automation.notification", S(("message", "after event"))));
        var ctx = await _h.RunAsync(graph, new { v = 1 });
        Assert.Equal(WorkflowRunState.AwaitingEvent, ctx.State);
        Assert.True(ctx.NodeOutputs.ContainsKey("n1"));
        Assert.False(ctx.NodeOutputs.ContainsKey("n3"));

        await _h.Engine.ResumeWithEventAsync(ctx.RunId, "door.open", new { who = "alice" });
        var resumed = await _h.Engine.ContinueAsync(_h.Engine.ParseWorkflow(graph), ctx.RunId);
        Assert.Equal(WorkflowRunState.Completed, resumed.State);
        Assert.Equal("after event", JsonSerializer.SerializeToElement(resumed.NodeOutputs["n3"]).GetProperty("message").GetString());
    }

    [Fact]
    public async Task Transforms_math_and_mappers_compute()
    {
        var ctx = await _h.RunAsync(EngineHarness.Chain(
            ("automation.transform", S(("operation", "scale"), ("fieldPath", "c"), ("scaleFactor", "1.8"), ("scaleOffset", "32"))),
            ("automation.math", S(("operation", "round"), ("leftField", "c"), ("precision", "1"), ("outputField", "rounded"))),
            ("automation.valueMapper", S(("inputField", "mode"), ("mappingJson", "{\"1\":\"eco\",\"2\":\"boost\"}"), ("outputField", "modeName"))),
            ("automation.stringTransform", S(("inputField", "modeName"), ("operation", "uppercase")))),
            new { c = 21.44, mode = "2" });
        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        Assert.Contains("70.59", Out(ctx, "n1").GetRawText());
        Assert.Equal(70.6, Out(ctx, "n2").GetProperty("rounded").GetDouble());
        Assert.Equal("boost", Out(ctx, "n3").GetProperty("modeName").GetString());
        Assert.Contains("BOOST", Out(ctx, "n4").GetRawText());

        // A comma groups thousands beside a decimal point or another comma; alone it is a decimal comma.
        var fields = await _h.RunAsync(EngineHarness.Chain(("automation.fieldExtractor", S(("fields",
            """[{"name":"total","pattern":"Total: (\\S+)","type":"number"},{"name":"qty","pattern":"Qty: (\\S+)","type":"number"},{"name":"tax","pattern":"Tax: (\\S+)","type":"number"}]""")))),
            new { text = "Total: 1,234.50 Qty: 1,000,000 Tax: 12,50" });
        Assert.Equal(1234.5, Out(fields, "n1").GetProperty("total").GetDouble());
        Assert.Equal(1000000, Out(fields, "n1").GetProperty("qty").GetDouble());
        Assert.Equal(12.5, Out(fields, "n1").GetProperty("tax").GetDouble());

        var norm = await _h.RunAsync(EngineHarness.Chain(
            ("automation.payloadNormalizer", S(("unitConversions", "[{\"field\":\"c\",\"factor\":1.8,\"offset\":32}]")))),
            new { c = 20 });
        Assert.Equal(68, JsonDocument.Parse(Out(norm, "n1").GetString()!).RootElement.GetProperty("c").GetDouble());
    }

    [Fact]
    public async Task Variables_counter_rate_guard_and_cooldown()
    {
        var graph = EngineHarness.Chain(
            ("automation.variableWrite", S(("key", "lastTemp"), ("valueField", "temp"))),
            ("automation.variableRead", S(("key", "lastTemp"))),
            ("automation.counter", S(("action", "increment"), ("amount", "2"))),
            ("automation.rateGuard", S(("windowSeconds", "60"), ("key", "r"), ("blockBehavior", "block"))),
            ("automation.cooldownTimer", S(("cooldownMs", "60000"))));
        var first = await _h.RunAsync(graph, new { temp = 21 });
        Assert.Equal(WorkflowRunState.Completed, first.State);
        Assert.Equal("21", Out(first, "n2").GetProperty("value").GetString());
        Assert.Equal(2, Out(first, "n3").GetProperty("currentValue").GetInt64());
        Assert.True(Out(first, "n4").GetProperty("allowed").GetBoolean());
        Assert.True(Out(first, "n5").GetProperty("passed").GetBoolean());

        var second = await _h.RunAsync(graph, new { temp = 23 });
        Assert.Equal("21", Out(second, "n1").GetProperty("previousValue").GetString());
        Assert.Equal(4, Out(second, "n3").GetProperty("currentValue").GetInt64());
        Assert.Contains("n4", second.BlockedNodeIds);
        Assert.False(second.NodeOutputs.ContainsKey("n5"));
    }

    [Fact]
    public async Task Database_write_upsert_read_data_logger_and_log_to_file()
    {
        var db = Path.Combine(_h.DataDir, "plant.db");
        var csv = Path.Combine(_h.DataDir, "readings.csv");
        var logDir = Path.Combine(AppContext.BaseDirectory, "logs", Guid.NewGuid().ToString("N"));
        var log = Path.Combine(logDir, "run.log");
        try
        {
            var ctx = await _h.RunAsync(FedFromStart(EngineHarness.Chain(
                ("automation.databaseWrite", S(("dbPath", db), ("tableName", "readings"), ("columnMap", "{\"sensor\":\"sensor\",\"value\":\"value\"}"), ("autoCreateTable", "true"))),
                ("automation.databaseUpsert", S(("dbPath", db), ("tableName", "latest"), ("columnMap", "{\"sensor\":\"sensor\",\"value\":\"value\"}"), ("conflictKeys", "sensor"), ("autoCreateTable", "true"))),
                ("automation.databaseRead", S(("dbPath", db), ("queryTemplate", "SELECT sensor, value FROM readings WHERE sensor = {{sensor}}"))),
                ("automation.dataLogger", S(("filePath", csv), ("format", "csv"), ("fields", "sensor,value"))),
                ("automation.logToFile", S(("filePath", log), ("messageField", "sensor"))))),
                JsonSerializer.SerializeToElement(new { sensor = "t1", value = "7.5" }));
            Assert.Equal(WorkflowRunState.Completed, ctx.State);
            Assert.Equal(1, Out(ctx, "n1").GetProperty("rowsAffected").GetInt32());
            var read = Out(ctx, "n3");
            Assert.True(read.GetProperty("Found").GetBoolean());
            Assert.Contains("7.5", read.GetProperty("FirstRow").GetRawText());
            Assert.Contains("t1", File.ReadAllText(csv));
            Assert.Contains("t1", File.ReadAllText(log));
        }
        finally { if (Directory.Exists(logDir)) Directory.Delete(logDir, true); }
    }

    [Fact]
    public async Task Webhook_caller_push_and_sms_reach_the_server()
    {
        await using var echo = await HttpEchoServer.StartAsync();
        var ctx = await _h.RunAsync(EngineHarness.Chain(
            ("automation.webhookCaller", S(("url", echo.BaseUrl + "/hook"), ("includeInput", "true"))),
            ("automation.pushNotification", S(("apiBaseUrl", echo.BaseUrl), ("serverKey", "k1"), ("topic", "alerts"), ("body", "hi"))),
            ("automation.smsAlert", S(("apiBaseUrl", echo.BaseUrl), ("accountSid", "AC1"), ("authToken", "t"), ("to", "+100"), ("message", "sms")))),
            new { device = "pump-3" });
        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        var hook = Out(ctx, "n1");
        Assert.Equal(200, hook.GetProperty("statusCode").GetInt32());
        Assert.Contains("pump-3", hook.GetProperty("body").ToString());
        Assert.True(Out(ctx, "n2").GetProperty("success").GetBoolean());
        Assert.True(Out(ctx, "n3").GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task Errors_dead_letter_the_run()
    {
        // A child id that no provider knows, and a refused webhook connection.
        var missing = await RunOnceAsync(_h, EngineHarness.Chain(("automation.subWorkflow", S(("childWorkflowId", "99")))), new { });
        Assert.Equal(WorkflowRunState.DeadLettered, missing.State);
        Assert.Contains("#99 not found", missing.ErrorMessage);

        var refused = await RunOnceAsync(_h, EngineHarness.Chain(("automation.webhookCaller", S(("url", "http://127.0.0.1:9/x")))), new { });
        Assert.Equal(WorkflowRunState.DeadLettered, refused.State);
    }

    private sealed class ChildWorkflows : ISubWorkflowProvider
    {
        public Dictionary<int, string> Graphs { get; } = new();
        public Task<string?> GetGraphJsonAsync(int workflowId, CancellationToken ct = default) =>
            Task.FromResult(Graphs.GetValueOrDefault(workflowId));
    }
}
