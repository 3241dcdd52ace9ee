/*
 * Implements the "generate" capability: the userPrompt setting, after variable resolution against
 * the step input and context, is sent with a configurable system prompt, and the trimmed reply is
 * returned as text. Dry runs return fixed placeholder text without calling the API.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Ai;

public sealed class AiGenerateExecutor : AiExecutorBase
{
    public override string CapabilityId => "generate";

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
                new { text = "[dry-run generated text]", tokensUsed = 0, isDryRun = true });
        }

        var input = ResolveInput(node, ctx);
        var sysPrompt = s.GetValueOrDefault("systemPrompt")?.ToString() ?? "You are a helpful assistant.";
        // Missing or unparsable values fall back to temperature 0.7 and 512 max tokens.
        var temp = double.TryParse(s.GetValueOrDefault("temperature")?.ToString(), out var tp) ? tp : 0.7;
        var maxTokens = int.TryParse(s.GetValueOrDefault("maxTokens")?.ToString(), out var mt) ? mt : 512;

        // When resolution returns null the unresolved prompt is sent; the system prompt is not
        // resolved here.
        var resolvedUserPrompt = await ResolveSettingWithGlobalVariablesAsync(userPrompt, input, ctx, ct) ?? userPrompt;

        var messages = new object[]
        {
            new { role = "system", content = sysPrompt },
            new { role = "user", content = resolvedUserPrompt },
        };

        try
        {
            var (content, tokens) = await ChatAsync(s, messages, maxTokens, temp, ct);
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { text = content.Trim(), tokensUsed = tokens });
        }
        catch (Exception ex)
        {
            // Any request failure, such as a missing API key or an error status, becomes a failed
            // outcome.
            return FailUser(node, "Unable to complete the AI request. Check API credentials, model settings, and input.", ex);
        }
    }
}
