using System.Text.Json;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Ai;

/// <summary>
/// Agent loop: lists the MCP server's tools, asks the model, calls the tool the model names in a
/// JSON reply {"tool","arguments"}, feeds the result back, and stops at the first reply that is
/// no tool call.
/// </summary>
public sealed class AiAgentExecutor : McpExecutorBase
{
    public override string CapabilityId => "aiAgent";

    /// <summary>
    /// Checks run in order: goal, dry run, transport settings, then network. A dry run never
    /// connects and returns the normal output shape with zero counts.
    /// </summary>
    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var userGoal = s.GetValueOrDefault("userGoal")?.ToString();
        if (string.IsNullOrWhiteSpace(userGoal))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "User goal is required.");

        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { answer = "[dry-run agent answer]", reasoning = Array.Empty<object>(), iterationsUsed = 0, tokensUsed = 0, toolCalls = Array.Empty<object>(), isDryRun = true });

        if (!ValidateTransportSettings(s, out var validationError))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, validationError!);

        var input = ResolveInput(node, ctx);
        // Global variables resolve against the step input; a null result falls back to the raw
        // goal text.
        var goal = await ResolveSettingWithGlobalVariablesAsync(userGoal, input, ctx, ct) ?? userGoal;
        var sysPrompt = s.GetValueOrDefault("systemPrompt")?.ToString() ??
            "You are a helpful agent. Use the available tools to answer the user's question. When you have the answer, respond with a final message (no tool calls).";
        // A missing, non-numeric, zero or negative maxIterations gives 10.
        var maxIterations = int.TryParse(s.GetValueOrDefault("maxIterations")?.ToString(), out var mi) && mi > 0 ? mi : 10;

        McpClient? client = null;
        try
        {
            client = CreateClient(s);
            await client.ConnectAsync(ct);
            var listed = await client.ListToolsAsync(ct);
            // Both a result wrapping a "tools" property and a bare tool list are accepted.
            var tools = listed.TryGetProperty("tools", out var tp) ? tp : listed;

            var messages = new List<object>
            {
                new { role = "system", content = $"{sysPrompt}\n\nTools available (JSON): {tools.GetRawText()}\nTo call a tool, reply with only a JSON object: {{\"tool\":\"<name>\",\"arguments\":{{...}}}}." },
                new { role = "user", content = goal },
            };
            var reasoning = new List<object>();
            var toolCalls = new List<object>();
            var tokensUsed = 0;

            for (var i = 1; i <= maxIterations; i++)
            {
                var (raw, tokens) = await ChatAsync(s, messages, 1024, 0.2, ct);
                tokensUsed += tokens;
                var parsed = TryParseJson(raw);
                // Any reply that is not a JSON object with a string "tool" ends the loop as the
                // final answer. That includes malformed JSON and objects without "tool".
                if (parsed is not { ValueKind: JsonValueKind.Object } call ||
                    !call.TryGetProperty("tool", out var toolEl) || toolEl.ValueKind != JsonValueKind.String)
                {
                    reasoning.Add(new { step = i, action = "answer", observation = raw.Trim() });
                    return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                        new { answer = raw.Trim(), reasoning, iterationsUsed = i, tokensUsed, toolCalls });
                }

                var toolName = toolEl.GetString()!;
                // Without "arguments", null is passed rather than an empty object.
                JsonElement? args = call.TryGetProperty("arguments", out var a) ? a : null;
                var result = await client.CallToolAsync(toolName, args, ct);
                var observation = ToolResultText(result);
                toolCalls.Add(new { name = toolName, arguments = args, result });
                reasoning.Add(new { step = i, action = $"call {toolName}", observation });
                // The raw reply and the observation are appended as an assistant/user pair, so
                // each model call sees the whole exchange and the message list grows every
                // iteration.
                messages.Add(new { role = "assistant", content = raw });
                messages.Add(new { role = "user", content = $"Tool '{toolName}' returned: {observation}" });
            }

            // Hitting the cap is a failure even when tools ran, and the collected reasoning and
            // calls are not returned.
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                $"The agent reached {maxIterations} iterations without a final answer.");
        }
        catch (Exception ex)
        {
            return FailUser(node, "Unable to complete the agent run. Check API credentials, MCP transport settings and server availability.", ex);
        }
        finally
        {
            // The client is disposed on every exit, including the returns inside the loop.
            if (client is not null) await client.DisposeAsync();
        }
    }

    /// <summary>The text items of a tools/call result's content, else the result's JSON.</summary>
    private static string ToolResultText(JsonElement result)
    {
        // Content items without a "text" property are skipped, and a null text joins as an empty
        // line.
        if (result.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array)
            return string.Join("\n", content.EnumerateArray()
                .Where(c => c.TryGetProperty("text", out _))
                .Select(c => c.GetProperty("text").GetString()));
        return result.GetRawText();
    }
}
