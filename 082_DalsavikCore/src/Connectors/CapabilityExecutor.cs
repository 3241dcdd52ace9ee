using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Templating;

namespace Dalsavik.Core.Connectors;

/// <summary>Base class for workflow step executors.</summary>
public abstract class CapabilityExecutor : ICapabilityExecutor
{
    /// <summary>
    /// Diagnostics logger for the workflow runtime.
    /// Defaults to null-object; hosts and resolvers assign the concrete logger.
    /// </summary>
    public ILogger Logger { get; set; } = NullLogger.Instance;

    /// <summary>
    /// Identifies the connector this executor belongs to; it also forms the
    /// "[ConnectorId.CapabilityId]" tag on every log line written here.
    /// </summary>
    public abstract string ConnectorId { get; }
    public abstract string CapabilityId { get; }

    public abstract Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        Engine.ExecutionContext context, CancellationToken ct);

    /// <summary>
    /// Pull the primary input from the first upstream step output, or fall back to trigger payload.
    /// </summary>
    protected object? ResolveInput(NodeInstance node, Engine.ExecutionContext ctx)
    {
        // With no upstream edges the step sees the trigger payload itself, unwrapped.
        if (node.Inputs.Count == 0)
            return ctx.TriggerPayload;

        if (node.Inputs.Count == 1)
        {
            var sourceId = node.Inputs[0].SourceNodeId;
            // A single upstream output is passed through as is, with no merge or JSON round trip;
            // a missing output falls back to the trigger payload.
            return ctx.NodeOutputs.TryGetValue(sourceId, out var val) ? val : ctx.TriggerPayload;
        }

        // Multi-input: build a dictionary
        var merged = new Dictionary<string, object?>();
        // Later inputs overwrite earlier ones on key collision, so edge order in node.Inputs
        // decides which value wins.
        foreach (var inp in node.Inputs)
        {
            // Null outputs and sources that have not produced output are skipped entirely rather
            // than merged as null keys.
            if (ctx.NodeOutputs.TryGetValue(inp.SourceNodeId, out var val) && val is not null)
            {
                try
                {
                    // A string output is parsed as JSON text directly; any other object is
                    // serialized first so both shapes flatten the same way.
                    var json = val as string ?? JsonSerializer.Serialize(val);
                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    {
                        // Each top-level property becomes a string via JsonElement.ToString, so
                        // numbers and nested objects arrive as text, e.g. {"t":21.5} merges as "t"
                        // = "21.5".
                        foreach (var prop in doc.RootElement.EnumerateObject())
                            merged[prop.Name] = prop.Value.ToString();
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    // Parse failures are expected for plain-text outputs and only logged at Debug;
                    // the value is still kept under its source id below.
                    Logger.LogDebug(ex,
                        "[{ConnectorId}.{CapabilityId}] ResolveInput merge skipped non-object output from '{SourceNodeId}'.",
                        ConnectorId, CapabilityId, inp.SourceNodeId);
                }

                // Non-object outputs (arrays, scalars, unparseable text) are stored whole, keyed
                // by the upstream node id.
                merged[inp.SourceNodeId] = val;
            }
        }
        // An empty merge, meaning every input was null or missing, falls back to the trigger
        // payload rather than an empty dictionary.
        return merged.Count > 0 ? merged : ctx.TriggerPayload;
    }

    /// <summary>
    /// Logs with executor context and returns a Failed outcome carrying only the user-facing
    /// message; exception and detail stay in the log.
    /// </summary>
    protected StepOutcome FailUser(
        NodeInstance node,
        string userMessage,
        Exception? ex = null,
        LogLevel level = LogLevel.Warning,
        string? technicalDetail = null)
        => ExecutorOutcomeHelper.FailUser(Logger, ConnectorId, CapabilityId, node, userMessage, ex, level, technicalDetail);

    /// <summary>
    /// The response body goes to the log only, truncated; the outcome shows just userMessage.
    /// </summary>
    protected StepOutcome FailHttp(NodeInstance node, HttpStatusCode statusCode, string? responseBody, string userMessage)
        => ExecutorOutcomeHelper.FailHttp(Logger, ConnectorId, CapabilityId, node, statusCode, responseBody, userMessage);

    protected static string HttpUserMessage(HttpStatusCode statusCode, string action)
        => ExecutorOutcomeHelper.HttpUserMessage(statusCode, action);

    /// <summary>
    /// Resolves {{input.field}} and {{store.key}} placeholders in a node setting value.
    /// Use this for any node setting that may embed runtime values, for example:
    ///   destination: "sensor.{{input.deviceId}}"
    ///   chatId: "{{store.myCounter}}"
    /// </summary>
    protected static Task<string> ResolveSettingWithGlobalVariablesAsync(
        string? settingValue, object? input, Engine.ExecutionContext ctx, CancellationToken ct)
        => GlobalVariableSettingResolver.ResolveSettingWithGlobalVariablesAsync(
            settingValue, input, ctx.WorkflowId, ctx.VariableStore, ct);

    /// <summary>Synchronous resolution of input-field placeholders only.</summary>
    protected static string ResolveInputFieldPlaceholders(string? settingValue, object? input)
        => GlobalVariableSettingResolver.ResolveInputFieldPlaceholders(settingValue, input);
}
