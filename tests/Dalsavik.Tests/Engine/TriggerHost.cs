using System.Text.Json;
using Dalsavik.Core.Triggers;
using Dalsavik.Tests.Engine;
using Microsoft.Extensions.DependencyInjection;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Tests.Engine;

/// <summary>
/// Starts a workflow's trigger the way the trigger hosts do (068 TriggerHostedService.RunLoopAsync):
/// config derived from the graph, trigger looked up by typeId among the registered ITriggers, and
/// the first event's payload run through the engine.
/// </summary>
internal static class TriggerHost
{
    public static async Task<ExecutionContext> RunFirstEventAsync(EngineHarness h, string graphJson, string? triggerConfigJson = null, int timeoutSeconds = 10)
    {
        var envelope = JsonSerializer.Deserialize<JsonElement>(GraphTriggerConfigDeriver.Resolve(triggerConfigJson, graphJson)!);
        var typeId = envelope.GetProperty("typeId").GetString();
        var config = envelope.TryGetProperty("config", out var c)
            ? JsonSerializer.Deserialize<Dictionary<string, object?>>(c.GetRawText()) ?? new() : new();
        var trigger = h.Services.GetServices<ITrigger>().Single(t => t.TypeId == typeId);

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
        await foreach (var evt in trigger.ListenAsync(config, cts.Token))
            return await h.Engine.RunAsync(h.Engine.ParseWorkflow(graphJson), evt.Payload, new Dalsavik.Core.Engine.ExecutionPolicy());
        throw new TimeoutException($"Trigger {typeId} fired no event.");
    }

    /// <summary>A graph holding one trigger node and then the given nodes in a chain.</summary>
    public static string Graph(string triggerType, Dictionary<string, object?> triggerSettings, params (string NodeType, Dictionary<string, object?> Settings)[] nodes)
    {
        var graph = System.Text.Json.Nodes.JsonNode.Parse(EngineHarness.Chain(nodes))!;
        graph["nodes"]![0]!["data"]!["nodeType"] = triggerType;
        graph["nodes"]![0]!["data"]!["settings"] = JsonSerializer.SerializeToNode(triggerSettings);
        return graph.ToJsonString();
    }
}
