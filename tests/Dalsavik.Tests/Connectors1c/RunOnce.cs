using System.Text.Json;
using Dalsavik.Core.Engine;
using Dalsavik.Tests.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Tests.Connectors1c;

internal static class RunOnce
{
    /// <summary>Runs the graph with no step retries, so a failing step dead-letters at once.</summary>
    public static Task<ExecutionContext> RunNoRetryAsync(this EngineHarness h, string graph, object? payload = null) =>
        h.Engine.RunAsync(h.Engine.ParseWorkflow(graph), payload, new ExecutionPolicy { Retry = new RetryPolicy { MaxAttempts = 1 } });

    public static JsonElement Out(this ExecutionContext ctx, string nodeId) => JsonSerializer.SerializeToElement(ctx.NodeOutputs[nodeId]);
}
