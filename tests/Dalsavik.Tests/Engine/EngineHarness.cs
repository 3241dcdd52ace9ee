using Dalsavik.Api.Data;
using Dalsavik.Connectors.Infrastructure;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Messaging;
using Dalsavik.Core.Persistence;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Tests.Engine;

/// <summary>
/// The engine wired as the programs wire it (030 Program.cs, with CanBus:ForceSimulation=true):
/// catalog, optional connectors, executors, triggers, node
/// registry, resolver and ExecutionEngine, with the Api's SQLite job and variable stores in a
/// temporary folder. Tests add the services a connector needs through <c>configure</c>.
/// </summary>
public sealed class EngineHarness : IDisposable
{
    public ServiceProvider Services { get; }
    /// <summary>
    /// A separate temporary folder per harness holds the SQLite file; Dispose deletes it.
    /// </summary>
    public string DataDir { get; } = Directory.CreateTempSubdirectory("dalsavik-test-").FullName;
    public RecordingNotifier Notifier { get; } = new();

    public EngineHarness(Action<IServiceCollection>? configure = null, IDictionary<string, string?>? settings = null)
    {
        var values = new Dictionary<string, string?> { ["Sqlite:Path"] = Path.Combine(DataDir, "dalsavik.db") };
        // Caller settings override the defaults, including Sqlite:Path.
        foreach (var kv in settings ?? new Dictionary<string, string?>()) values[kv.Key] = kv.Value;
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(values).Build();

        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddLogging(b => b.SetMinimumLevel(LogLevel.Warning));
        services.AddSingleton<IExecutionNotifier>(Notifier);
        services.AddSingleton<IMessageBus, InMemoryMessageBus>();
        services.AddAllConnectorDefinitions();
        // Forced simulation means the CAN bus connector needs no real interface.
        services.TryAddCanBusConnector(forceSimulation: true, enableSimulator: false, simulatedInterface: "vcan0");
        services.TryAddOptionalConnector("Dalsavik.Connector.Ldap",
            "Dalsavik.Connectors.Ldap.LdapConnectorServiceCollectionExtensions", "AddLdapConnector");
        services.TryAddOptionalConnector("Dalsavik.Connector.ActiveDirectory",
            "Dalsavik.Connectors.ActiveDirectory.ActiveDirectoryConnectorServiceCollectionExtensions", "AddActiveDirectoryConnector");
        services.AddAllCapabilityExecutors(ServiceLifetime.Singleton);
        services.AddLoadedConnectorTriggers();
        // No plugin connector ids; lookups ignore case.
        services.AddSingleton(new PluginConnectorIds(new HashSet<string>(StringComparer.OrdinalIgnoreCase)));
        services.AddSingleton<INodeRegistry, NodeRegistry>();
        services.AddSingleton<IDeviceInstanceRegistry, InMemoryDeviceInstanceRegistry>();
        services.AddSingleton<ICapabilityExecutorResolver>(sp =>
        {
            // Built-in executors come first, followed by those registered as services, so
            // executors that tests add through configure are resolved as well.
            var builtIn = sp.GetRequiredService<BuiltInConnectorCatalog>().GetExecutors(sp, true);
            return new CapabilityExecutorResolver(builtIn.Concat(sp.GetServices<ICapabilityExecutor>()),
                sp.GetRequiredService<ILoggerFactory>());
        });
        services.AddSingleton<ExecutionEngine>();
        // The interface forwards to the same singleton rather than building a second engine.
        services.AddSingleton<IExecutionEngine>(sp => sp.GetRequiredService<ExecutionEngine>());
        services.AddSingleton<IJobStore, SqliteJobStore>();
        services.AddSingleton<IVariableStore, SqliteVariableStore>();
        // configure runs last, so a test can add to or replace any registration above.
        configure?.Invoke(services);
        Services = services.BuildServiceProvider();
    }

    public IExecutionEngine Engine => Services.GetRequiredService<IExecutionEngine>();
    public INodeRegistry Registry => Services.GetRequiredService<INodeRegistry>();
    public IJobStore Jobs => Services.GetRequiredService<IJobStore>();

    /// <summary>Parses the graph JSON and runs it with the given payload.</summary>
    public Task<ExecutionContext> RunAsync(string graphJson, object? payload = null,
        ExecutionMode mode = ExecutionMode.Real, CancellationToken ct = default) =>
        Engine.RunAsync(Engine.ParseWorkflow(graphJson), payload, new ExecutionPolicy { Mode = mode }, ct: ct);

    /// <summary>Runs the graph with no step retries, so a failing step dead-letters at once.</summary>
    public Task<ExecutionContext> RunOnceAsync(string graphJson, object? payload = null,
        ExecutionMode mode = ExecutionMode.Real, CancellationToken ct = default) =>
        Engine.RunAsync(Engine.ParseWorkflow(graphJson), payload,
            new ExecutionPolicy { Mode = mode, Retry = new RetryPolicy { MaxAttempts = 1 } }, ct: ct);

    /// <summary>As an operator does for a run waiting at an approval gate: approve, then continue it.</summary>
    public async Task<ExecutionContext> ApproveAsync(string graphJson, ExecutionContext waiting)
    {
        // The pending node id must be named, and ContinueAsync then runs the rest of the graph.
        await Engine.ResumeAsync(waiting.RunId, waiting.PendingApprovalNodeId, "operator-1");
        return await Engine.ContinueAsync(Engine.ParseWorkflow(graphJson), waiting.RunId);
    }

    /// <summary>Runs the graph without retries; each approval or arm gate it stops at is passed as an operator would.</summary>
    public async Task<ExecutionContext> RunApprovedAsync(string graphJson, object? payload = null)
    {
        var workflow = Engine.ParseWorkflow(graphJson);
        var ctx = await Engine.RunAsync(workflow, payload, new ExecutionPolicy { Retry = new RetryPolicy { MaxAttempts = 1 } });
        // At most 10 gates are passed, so a graph that keeps stopping returns in its awaiting
        // state instead of looping.
        for (var i = 0; i < 10 && ctx.State is WorkflowRunState.AwaitingApproval or WorkflowRunState.AwaitingArm; i++)
        {
            // A null node id resumes whichever gate is pending.
            await Engine.ResumeAsync(ctx.RunId, null, "operator-1");
            ctx = await Engine.ContinueAsync(workflow, ctx.RunId);
        }
        return ctx;
    }

    /// <summary>Like <see cref="Chain"/>, but every node hangs off the start node, so each sees the trigger payload.</summary>
    public static string Fan(params (string NodeType, Dictionary<string, object?> Settings)[] nodes)
    {
        var graph = System.Text.Json.Nodes.JsonNode.Parse(Chain(nodes))!;
        // Every edge is rewired to start from "start".
        foreach (var edge in graph["edges"]!.AsArray()) edge!["source"] = "start";
        return graph.ToJsonString();
    }

    /// <summary>A graph <c>trigger.manual → each node in order</c>, in the designer's JSON shape.</summary>
    public static string Chain(params (string NodeType, Dictionary<string, object?> Settings)[] nodes)
    {
        // Nodes get ids n1, n2 … in argument order; edge e{i} joins all[i] to all[i+1]. With two
        // nodes this gives e0 start→n1 and e1 n1→n2, placed at x = 0, 200 and 400.
        var all = new List<(string Id, string Type, Dictionary<string, object?> Settings)> { ("start", "trigger.manual", new()) };
        all.AddRange(nodes.Select((n, i) => ($"n{i + 1}", n.NodeType, n.Settings)));
        return System.Text.Json.JsonSerializer.Serialize(new
        {
            nodes = all.Select((n, i) => new { id = n.Id, position = new { x = i * 200, y = 0 }, data = new { nodeType = n.Type, label = n.Id, settings = n.Settings } }),
            edges = all.Skip(1).Select((n, i) => new { id = $"e{i}", source = all[i].Id, target = n.Id })
        });
    }

    public void Dispose()
    {
        // The container is disposed first so the stores release their connections.
        Services.Dispose();
        // Pooled SQLite connections keep the database file open; clearing them lets the folder be
        // deleted, and a failed delete is ignored so it cannot fail the test.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(DataDir, recursive: true); } catch (IOException) { }
    }
}

public static class ExecutionContextExtensions
{
    /// <summary>A node's output as JSON, whatever CLR shape the executor returned.</summary>
    public static System.Text.Json.JsonElement Out(this ExecutionContext ctx, string nodeId) =>
        System.Text.Json.JsonSerializer.SerializeToElement(ctx.NodeOutputs[nodeId]);
}

/// <summary>Keeps the engine's step notifications so tests can read them.</summary>
public sealed class RecordingNotifier : IExecutionNotifier
{
    public List<string> Events { get; } = new();
    /// <summary>
    /// Steps may report from different threads, so adds are locked.
    /// </summary>
    private Task Add(string e) { lock (Events) Events.Add(e); return Task.CompletedTask; }
    public Task WorkflowStartedAsync(string runId, string workflowName, int totalSteps) => Add($"started:{totalSteps}");
    public Task StepStartedAsync(string runId, string nodeId, string nodeType, string title, int stepIndex, int totalSteps) => Add($"step:{nodeId}");
    public Task StepCompletedAsync(string runId, string nodeId, string nodeType, string title, bool success, object? output, string? error, int stepIndex, int totalSteps) => Add($"done:{nodeId}:{success}");
    public Task StepAwaitingApprovalAsync(string runId, int workflowDefinitionId, string nodeId, string nodeTitle) => Add($"approval:{nodeId}");
    public Task StepAwaitingArmAsync(string runId, int workflowDefinitionId, string nodeId, string nodeTitle) => Add($"arm:{nodeId}");
    public Task StepAwaitingEventAsync(string runId, string nodeId, string nodeTitle, string eventName) => Add($"event:{nodeId}");
    public Task WorkflowCompletedAsync(string runId, string workflowName, bool success, string? error = null) => Add($"completed:{success}");
    public Task StepApprovedAsync(string runId, string nodeId, string operatorId, bool requiresArm) => Add($"approved:{nodeId}");
    public Task StepArmedAsync(string runId, string nodeId, string operatorId) => Add($"armed:{nodeId}");
    public Task ApprovalTimeoutEscalatedAsync(EscalationEvent escalation) => Add("escalated");
    public Task ApprovalTimeoutAbortedAsync(string runId, string nodeId, string abortState) => Add("aborted");
    public Task DeviceHealthChangedAsync(DeviceHealthEvent evt) => Add("health");
}
