/*
 * Implements "summarize": the input text, or one field of it, is sent with a prompt limiting the
 * summary to maxWords words in the requested language, and the trimmed summary is returned with a
 * word count. Dry runs return a placeholder summary.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Ai;

public sealed class AiSummarizeExecutor : AiExecutorBase
{
    public override string CapabilityId => "summarize";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;

        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { summary = "[dry-run summary]", wordCount = 3, tokensUsed = 0, isDryRun = true });
        }

        var input = ResolveInput(node, ctx);
        var rawInput = ResolveField(input, s.GetValueOrDefault("inputField")?.ToString()) ?? JsonSerializer.Serialize(input);
        if (string.IsNullOrWhiteSpace(rawInput))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Input text is empty.");

        // Defaults are 100 words and English when the settings are missing or, for maxWords, not
        // an integer.
        var maxWords = int.TryParse(s.GetValueOrDefault("maxWords")?.ToString(), out var mw) ? mw : 100;
        var language = s.GetValueOrDefault("language")?.ToString() ?? "English";
        var extraInstructions = s.GetValueOrDefault("additionalInstructions")?.ToString();

        var sysPrompt = $"You are a summarisation assistant. Summarise the user text in {language} in at most {maxWords} words." +
            (string.IsNullOrWhiteSpace(extraInstructions) ? "" : " " + extraInstructions) +
            " Return ONLY the summary — no preamble, no markdown.";

        var messages = new object[]
        {
            new { role = "system", content = sysPrompt },
            new { role = "user", content = rawInput },
        };

        try
        {
            // The token cap is three tokens per allowed word, so the default 100 words gives 300
            // max tokens, at temperature 0.3.
            var (content, tokens) = await ChatAsync(s, messages, maxWords * 3, 0.3, ct);
            var summary = content.Trim();
            // Counts runs separated by single spaces in the untrimmed reply, so "a b  c" gives 3
            // and words joined only by newlines count as one.
            var wordCount = content.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { summary, wordCount, tokensUsed = tokens });
        }
        catch (Exception ex)
        {
            return FailUser(node, "Unable to complete the AI request. Check API credentials, model settings, and input.", ex);
        }
    }
}
