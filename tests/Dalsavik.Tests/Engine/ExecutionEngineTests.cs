using System.Text.Json;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Microsoft.Extensions.DependencyInjection;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Tests.Engine;

/// <summary>
/// Engine rules, run through a plug-in connector registered in the container the way the
/// programs' PluginLoader registers one (definitions and executors as services).
/// </summary>
public class ExecutionEngineTests
{
    /// <summary>
    /// Node types are "test.add", "test.flaky" and "test.launch"; launch is Dangerous, so it stops
    /// for approval.
    /// </summary>
    private sealed class TestConnector : DeviceConnectorDefinition
    {
        public override string ConnectorId => "test";
        public override string DisplayName => "Test";
        public override string Icon => "T";
        public override string Color => "#000";
        public override string Description => "Engine rule tests";
        public override IReadOnlyList<CapabilityContract> Capabilities { get; } =
        [
            new() { CapabilityId = "add", DisplayName = "Add", SecurityLevel = SecurityLevel.Safe },
            new() { CapabilityId = "flaky", DisplayName = "Flaky", SecurityLevel = SecurityLevel.Safe },
            new() { CapabilityId = "launch", DisplayName = "Launch", SecurityLevel = SecurityLevel.Dangerous },
        ];
    }

    /// <summary>Adds the "amount" setting to the "value" field of its resolved input.</summary>
    private sealed class AddExecutor : CapabilityExecutor
    {
        public override string ConnectorId => "test";
        public override string CapabilityId => "add";
        public override Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
        {
            // The input is serialized and "value" read as text, so numbers and numeric strings
            // both parse.
            var input = JsonSerializer.SerializeToElement(ResolveInput(node, ctx));
            var value = input.GetProperty("value").ToString();
            var sum = double.Parse(value) + double.Parse(node.Settings["amount"]!.ToString()!);
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new Dictionary<string, object?> { ["value"] = sum }));
        }
    }

    /// <summary>Fails until it has been called "failures" times.</summary>
    private sealed class FlakyExecutor : CapabilityExecutor
    {
        /// <summary>
        /// The count lasts across runs on the same instance, so tests reset it between runs.
        /// </summary>
        public int Calls;
        public override string ConnectorId => "test";
        public override string CapabilityId => "flaky";
        public override Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct) =>
            Task.FromResult(++Calls <= int.Parse(node.Settings["failures"]!.ToString()!)
                ? StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, $"attempt {Calls} failed")
                : StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { calls = Calls }));
    }

    private sealed class LaunchExecutor : CapabilityExecutor
    {
        public int Calls;
        public override string ConnectorId => "test";
        public override string CapabilityId => "launch";
        public override Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
        {
            Calls++;
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { launched = true }));
        }
    }

    /// <summary>
    /// These instances are themselves registered, so the tests read Calls on the objects the engine
    /// invokes.
    /// </summary>
    private readonly FlakyExecutor _flaky = new();
    private readonly LaunchExecutor _launch = new();

    private EngineHarness NewHarness() => new(s =>
    {
        s.AddSingleton<DeviceConnectorDefinition, TestConnector>();
        s.AddSingleton<ICapabilityExecutor, AddExecutor>();
        s.AddSingleton<ICapabilityExecutor>(_flaky);
        s.AddSingleton<ICapabilityExecutor>(_launch);
    });

    private static Dictionary<string, object?> Set(string key, object value) => new() { [key] = value };

    [Fact]
    public async Task Runs_graph_in_order_feeding_each_node_from_upstream_and_stores_the_job()
    {
        using var h = NewHarness();
        // 5 + 2 = 7 at n1, then 7 + 10 = 17 at n2.
        var graph = EngineHarness.Chain(("test.add", Set("amount", 2)), ("test.add", Set("amount", 10)));

        var ctx = await h.RunAsync(graph, new { value = 5 });

        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        Assert.Equal(7.0, ((Dictionary<string, object?>)ctx.NodeOutputs["n1"]!)["value"]);
        Assert.Equal(17.0, ((Dictionary<string, object?>)ctx.NodeOutputs["n2"]!)["value"]);
        var job = await h.Jobs.GetByRunIdAsync(ctx.RunId);
        Assert.NotNull(job);
        Assert.Equal(JobState.Completed, job!.State);
    }

    [Fact]
    public async Task Node_with_two_inputs_gets_their_outputs_merged()
    {
        using var h = NewHarness();
        var graph = """
        {"nodes":[
          {"id":"s","data":{"nodeType":"trigger.manual","label":"s","settings":{}}},
          {"id":"a","data":{"nodeType":"test.add","label":"a","settings":{"amount":1}}},
          {"id":"b","data":{"nodeType":"test.flaky","label":"b","settings":{"failures":0}}},
          {"id":"c","data":{"nodeType":"test.add","label":"c","settings":{"amount":100}}}],
         "edges":[{"id":"1","source":"s","target":"a"},{"id":"2","source":"s","target":"b"},
                  {"id":"3","source":"a","target":"c"},{"id":"4","source":"b","target":"c"}]}
        """;

        // a gives 1 + 1 = 2, and c gives 2 + 100 = 102.
        var ctx = await h.RunAsync(graph, new { value = 1 });

        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        // c sees a's "value" (2) merged with b's "calls".
        Assert.Equal(102.0, ((Dictionary<string, object?>)ctx.NodeOutputs["c"]!)["value"]);
    }

    [Fact]
    public async Task Failed_step_is_retried_up_to_max_attempts_then_dead_lettered()
    {
        using var h = NewHarness();
        var engine = h.Engine;
        // A base delay of 0 keeps retries from waiting.
        var policy = new ExecutionPolicy { Retry = new RetryPolicy { MaxAttempts = 3, BaseDelaySeconds = 0 } };

        // Two failures fit within 3 attempts, so the third attempt completes the run.
        var recovered = await engine.RunAsync(engine.ParseWorkflow(EngineHarness.Chain(("test.flaky", Set("failures", 2)))), null, policy);
        Assert.Equal(WorkflowRunState.Completed, recovered.State);
        Assert.Equal(3, _flaky.Calls);

        _flaky.Calls = 0;
        // Five failures exceed 3 attempts: the run dead-letters after 3 calls and leaves one
        // dead-letter entry.
        var failed = await engine.RunAsync(engine.ParseWorkflow(EngineHarness.Chain(("test.flaky", Set("failures", 5)))), null, policy);
        Assert.Equal(WorkflowRunState.DeadLettered, failed.State);
        Assert.Equal(3, _flaky.Calls);
        Assert.Single(await h.Jobs.GetDeadLetterAsync());
    }

    [Fact]
    public async Task Dry_run_neither_retries_nor_writes_the_dead_letter_queue()
    {
        using var h = NewHarness();
        var policy = new ExecutionPolicy { Mode = ExecutionMode.DryRun, Retry = new RetryPolicy { MaxAttempts = 3, BaseDelaySeconds = 0 } };

        // A dry run makes a single call despite MaxAttempts = 3.
        var ctx = await h.Engine.RunAsync(h.Engine.ParseWorkflow(EngineHarness.Chain(("test.flaky", Set("failures", 1)))), null, policy);

        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
        Assert.Equal(1, _flaky.Calls);
        Assert.Empty(await h.Jobs.GetDeadLetterAsync());
    }

    [Fact]
    public async Task Dry_run_does_not_execute_side_effects()
    {
        using var h = new EngineHarness();
        // A unique assignee ensures the count sees only tasks this test creates.
        var assignee = $"dry-{Guid.NewGuid():N}@plant.example";
        var create = ("taskManager.createTask", new Dictionary<string, object?> { ["title"] = "Inspect pump", ["assignee"] = assignee });
        var list = ("taskManager.listTasks", new Dictionary<string, object?> { ["filterAssignee"] = assignee });

        var dry = await h.RunAsync(EngineHarness.Chain(create), mode: ExecutionMode.DryRun);
        var afterDry = await h.RunAsync(EngineHarness.Chain(list));
        // The real run both creates and lists in one chain, so it finds exactly the one task.
        var real = await h.RunAsync(EngineHarness.Chain(create, list));

        Assert.Equal(WorkflowRunState.Completed, dry.State);
        Assert.True(dry.Out("n1").GetProperty("dryRun").GetBoolean());
        Assert.Equal(0, afterDry.Out("n1").GetProperty("count").GetInt32());
        Assert.Equal(1, real.Out("n2").GetProperty("count").GetInt32());
    }

    [Fact]
    public async Task Dangerous_node_suspends_for_approval_and_runs_once_approved()
    {
        using var h = NewHarness();
        var workflow = h.Engine.ParseWorkflow(EngineHarness.Chain(("test.launch", new())));

        var suspended = await h.Engine.RunAsync(workflow, null, new ExecutionPolicy());
        Assert.Equal(WorkflowRunState.AwaitingApproval, suspended.State);
        Assert.Equal("n1", suspended.PendingApprovalNodeId);
        Assert.Equal(0, _launch.Calls);
        Assert.Contains("approval:n1", h.Notifier.Events);

        // Resuming with a node other than the pending one throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => h.Engine.ResumeAsync(suspended.RunId, "start", "op"));
        var resumed = await h.Engine.ResumeAsync(suspended.RunId, "n1", "operator-1");
        // Resume only marks the run Running; the launch executes in ContinueAsync.
        Assert.Equal(WorkflowRunState.Running, resumed.State);
        var done = await h.Engine.ContinueAsync(workflow, suspended.RunId);

        Assert.Equal(WorkflowRunState.Completed, done.State);
        Assert.Equal(1, _launch.Calls);
    }
}
