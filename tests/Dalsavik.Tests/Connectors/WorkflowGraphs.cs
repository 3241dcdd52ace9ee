using System.Text.Json;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Triggers;
using Dalsavik.Tests.Engine;
using Microsoft.Extensions.DependencyInjection;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Tests.Connectors;

internal static class WorkflowGraphs
{
    /// <summary>
    /// Starts the graph's trigger as RuntimeTriggerService does (config derived from the graph, trigger
    /// found by TypeId) and runs the workflow on its first event. <paramref name="fire"/> is called every
    /// 300 ms while waiting. Returns null when the stream ends or nothing arrives within <paramref name="wait"/>.
    /// </summary>
    public static async Task<ExecutionContext?> RunFromTriggerAsync(this EngineHarness h, string graphJson, TimeSpan wait, Func<Task>? fire = null)
    {
        var envelope = JsonDocument.Parse(GraphTriggerConfigDeriver.Resolve(null, graphJson)!).RootElement;
        var typeId = envelope.GetProperty("typeId").GetString();
        var config = JsonSerializer.Deserialize<Dictionary<string, object?>>(envelope.GetProperty("config").GetRawText())!;
        var trigger = h.Services.GetServices<ITrigger>().Single(t => t.TypeId == typeId);
        using var cts = new CancellationTokenSource(wait);
        await using var events = trigger.ListenAsync(config, cts.Token).GetAsyncEnumerator(cts.Token);
        // Started on the pool: some triggers block inside MoveNext (the host runs each loop on its own task).
        var next = Task.Run(() => events.MoveNextAsync().AsTask());
        try
        {
            while (!next.IsCompleted && !cts.IsCancellationRequested)
            {
                if (fire is not null) await fire();
                await Task.WhenAny(next, Task.Delay(300));
            }
            if (!await next) return null;
        }
        catch (OperationCanceledException) { return null; }
        var evt = events.Current;
        return await h.Engine.RunAsync(h.Engine.ParseWorkflow(graphJson), evt.Payload, new ExecutionPolicy(), evt.EventId);
    }

    /// <summary>A graph in the designer's JSON shape from nodes (id, type, settings) and edges (source, target).</summary>
    public static string Graph((string Id, string Type, object Settings)[] nodes, params (string From, string To)[] edges) =>
        JsonSerializer.Serialize(new
        {
            nodes = nodes.Select((n, i) => new { id = n.Id, position = new { x = i * 200, y = 0 }, data = new { nodeType = n.Type, label = n.Id, settings = n.Settings } }),
            edges = edges.Select((e, i) => new { id = $"e{i}", source = e.From, target = e.To }),
        });

    /// <summary>A port on 127.0.0.1 that nothing listens on.</summary>
    public static int ClosedPort()
    {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start(); var port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        return port;
    }
}
