/*
 * Implements the "extract" capability: the fieldsToExtract setting is embedded verbatim in the
 * system prompt, the chosen input text is sent as the user message at temperature 0 with 1024 max
 * tokens, and the parsed JSON reply is returned as fields. A dry run skips the request and echoes
 * each top-level schema key with a null value.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Ai;

public sealed class AiExtractExecutor : AiExecutorBase
{
    public override string CapabilityId => "extract";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var fieldsJson = s.GetValueOrDefault("fieldsToExtract")?.ToString();
        if (string.IsNullOrWhiteSpace(fieldsJson))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Fields to extract are required.");

        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            // Schema {"name":"string","age":"number"} yields fields {name:null, age:null}; a
            // non-object or unparsable schema gives empty fields, not a failure.
            var dryFields = new Dictionary<string, object?>();
            try
            {
                var root = JsonDocument.Parse(fieldsJson).RootElement;
                if (root.ValueKind == JsonValueKind.Object)
                    foreach (var prop in root.EnumerateObject())
                        dryFields[prop.Name] = null;
            }
            catch (JsonException ex)
            {
                Logger.LogDebug(ex, "[{ConnectorId}.{CapabilityId}] Dry-run schema parse failed — fields will be empty.", ConnectorId, CapabilityId);
            }
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { fields = dryFields, tokensUsed = 0, isDryRun = true });
        }

        var input = ResolveInput(node, ctx);
        // If inputField is unset or does not resolve, the whole input is serialized as JSON
        // instead; a field resolving to an empty string is kept and stopped by the check below.
        var rawInput = ResolveField(input, s.GetValueOrDefault("inputField")?.ToString()) ?? JsonSerializer.Serialize(input);
        if (string.IsNullOrWhiteSpace(rawInput))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Input text is empty.");

        var extraInstructions = s.GetValueOrDefault("additionalInstructions")?.ToString();
        var sysPrompt = $"You are a field extraction assistant. Extract the following fields from the user text according to the schema {fieldsJson}. Return ONLY a JSON object with the field names as keys. Use null for missing fields. No markdown fences." +
            (string.IsNullOrWhiteSpace(extraInstructions) ? "" : " " + extraInstructions);

        var messages = new object[]
        {
            new { role = "system", content = sysPrompt },
            new { role = "user", content = rawInput },
        };

        try
        {
            var (raw, tokens) = await ChatAsync(s, messages, 1024, 0.0, ct);
            // A reply that is not JSON still succeeds, with fields as an empty object and the
            // token count kept.
            var fields = TryParseJson(raw);
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { fields = fields ?? (object)new { }, tokensUsed = tokens });
        }
        catch (Exception ex)
        {
            // Every exception from the request, including cancellation, becomes a failed outcome
            // here.
            return FailUser(node, "Unable to complete the AI request. Check API credentials, model settings, and input.", ex);
        }
    }
}
