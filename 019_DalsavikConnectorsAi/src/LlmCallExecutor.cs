/*
 * Implements "llmCall", a general chat call: both the system and user prompts go through variable
 * resolution, and the reply is returned trimmed or, when responseFormat is "json", as a parsed
 * JSON element, together with the model name. Dry runs return placeholder text and report the
 * configured model or the same default ChatAsync uses.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Ai;

public sealed class LlmCallExecutor : AiExecutorBase
{
    public override string CapabilityId => "llmCall";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var userPrompt = s.GetValueOrDefault("userPrompt")?.ToString();
        if (string.IsNullOrWhiteSpace(userPrompt))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "User prompt is required.");

        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { text = "[dry-run llm response]", tokensUsed = 0, model = s.GetValueOrDefault("model")?.ToString() ?? "gpt-4o-mini", isDryRun = true });
        }

        var input = ResolveInput(node, ctx);
        var sysPrompt = s.GetValueOrDefault("systemPrompt")?.ToString() ?? "You are a helpful assistant.";
        var temp = double.TryParse(s.GetValueOrDefault("temperature")?.ToString(), out var tp) ? tp : 0.7;
        // Defaults are temperature 0.7, 1024 max tokens and text format.
        var maxTokens = int.TryParse(s.GetValueOrDefault("maxTokens")?.ToString(), out var mt) ? mt : 1024;
        var respFormat = s.GetValueOrDefault("responseFormat")?.ToString() ?? "text";

        // Each prompt falls back to its unresolved text when resolution returns null.
        var resolvedUserPrompt = await ResolveSettingWithGlobalVariablesAsync(userPrompt, input, ctx, ct) ?? userPrompt;
        var resolvedSysPrompt = await ResolveSettingWithGlobalVariablesAsync(sysPrompt, input, ctx, ct) ?? sysPrompt;

        var messages = new object[]
        {
            new { role = "system", content = resolvedSysPrompt },
            new { role = "user", content = resolvedUserPrompt },
        };

        try
        {
            var (raw, tokens) = await ChatAsync(s, messages, maxTokens, temp, ct);
            object content = raw.Trim();
            // responseFormat only affects parsing here and is not part of the request body; a
            // reply that does not parse stays a string, so text may be either a string or a JSON
            // element.
            if (respFormat == "json")
            {
                var parsed = TryParseJson(raw);
                if (parsed.HasValue) content = parsed.Value;
            }
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { text = content, tokensUsed = tokens, model = s.GetValueOrDefault("model")?.ToString() ?? "gpt-4o-mini" });
        }
        catch (Exception ex)
        {
            // Failures use a prompt-oriented message instead of the input wording the other
            // executors share.
            return FailUser(node, "Unable to complete the LLM request. Check API credentials, model settings, and prompt.", ex);
        }
    }
}
