/*
 * Implements "textClassify": the comma-separated labels setting becomes a JSON array in the system
 * prompt, the model is asked for a chosen label, a confidence and per-label scores, and each of
 * these falls back to a default when the reply lacks it. Dry runs answer with the first label at
 * confidence 1.0.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Ai;

public sealed class AiTextClassifyExecutor : AiExecutorBase
{
    public override string CapabilityId => "textClassify";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var labels = s.GetValueOrDefault("labels")?.ToString();
        if (string.IsNullOrWhiteSpace(labels))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Labels are required.");

        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            var first = labels.Split(',', StringSplitOptions.RemoveEmptyEntries)[0].Trim();
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { label = first, confidence = 1.0, allLabels = new[] { new { label = first, score = 1.0 } }, tokensUsed = 0, isDryRun = true });
        }

        var input = ResolveInput(node, ctx);
        var rawInput = ResolveField(input, s.GetValueOrDefault("inputField")?.ToString()) ?? JsonSerializer.Serialize(input);
        if (string.IsNullOrWhiteSpace(rawInput))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Input text is empty.");

        // An absent or unparsable temperature leaves temp at 0.
        double.TryParse(s.GetValueOrDefault("temperature")?.ToString(), out var temp);
        // "pos, neg ,,neutral" becomes ["pos","neg","neutral"]: empty entries are dropped and each
        // is trimmed.
        var labelList = labels.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var labelJson = JsonSerializer.Serialize(labelList);

        var messages = new object[]
        {
            new { role = "system", content = $"You are a text classifier. Classify the user text into exactly one of these labels: {labelJson}. Respond ONLY with a JSON object: {{\"label\":\"<chosen>\",\"confidence\":<0-1>,\"allLabels\":[{{\"label\":\"<l>\",\"score\":<0-1>}},...]}}. No explanation, no markdown." },
            new { role = "user", content = rawInput },
        };

        try
        {
            var (raw, tokens) = await ChatAsync(s, messages, 256, temp, ct);
            var parsed = TryParseJson(raw);
            // Without a parsable label the first configured label is used; a label the model
            // returns is passed through without being matched against labelList.
            var chosenLabel = parsed?.TryGetProperty("label", out var lEl) == true
                ? lEl.GetString() ?? labelList[0]
                : labelList[0];
            // Confidence stays null when absent; a non-numeric value makes GetDouble throw into
            // the catch.
            var confidence = parsed?.TryGetProperty("confidence", out var cEl) == true ? cEl.GetDouble() : (double?)null;
            // Without allLabels in the reply, a single entry is built from the chosen label,
            // scored with the confidence or 1.0.
            var allLabels = parsed?.TryGetProperty("allLabels", out var alEl) == true ? (object)alEl : new[] { new { label = chosenLabel, score = confidence ?? 1.0 } };

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { label = chosenLabel, confidence, allLabels, tokensUsed = tokens });
        }
        catch (Exception ex)
        {
            return FailUser(node, "Unable to complete the AI request. Check API credentials, model settings, and input.", ex);
        }
    }
}
