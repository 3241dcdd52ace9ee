/*
 * Runs the mcpTool step: it checks the tool name, short-circuits in dry-run mode and validates
 * transport settings. It then expands variables in the arguments template, parses it as JSON,
 * connects and calls the tool. A new client is created and disposed for every execution, and the
 * output carries the tool's content, its isError flag and the elapsed time.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Ai;

/// <summary>Invokes a specific tool on an MCP server.</summary>
public sealed class McpToolExecutor : McpExecutorBase
{
    public override string CapabilityId => "mcpTool";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var toolName = s.GetValueOrDefault("toolName")?.ToString();
        if (string.IsNullOrWhiteSpace(toolName))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Tool name is required.");

        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                result = new { },
                isError = false,
                toolName,
                durationMs = 0,
                dryRun = true
            });

        if (!ValidateTransportSettings(s, out var validationError))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, validationError!);

        // A missing arguments setting means an empty object. Placeholders are resolved against
        // this node's input and global variables, and a null result from the resolver keeps the
        // unresolved text.
        var rawArgs = s.GetValueOrDefault("arguments")?.ToString() ?? "{}";
        var resolvedInput = ResolveInput(node, ctx);
        rawArgs = await CapabilityExecutor.ResolveSettingWithGlobalVariablesAsync(rawArgs, resolvedInput, ctx, ct) ?? rawArgs;

        JsonElement? argsElement;
        // Parsing happens before connecting, so malformed JSON fails the step without starting a
        // server.
        try { argsElement = JsonDocument.Parse(rawArgs).RootElement; }
        catch (JsonException ex)
        {
            Logger.LogWarning(ex, "[mcp.callTool] Invalid JSON arguments for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Tool arguments must be valid JSON.");
        }

        McpClient? client = null;
        try
        {
            client = CreateClient(s);
            // The measured duration covers process start and the initialize handshake as well as
            // the tool call.
            var sw = Stopwatch.StartNew();
            await client.ConnectAsync(ct);
            var result = await client.CallToolAsync(toolName, argsElement, ct);
            sw.Stop();

            // An isError of true is still reported as a successful step, with the flag in the
            // output. An isError that is not a JSON boolean makes GetBoolean throw, and the catch
            // turns that into a failed step.
            var isError = result.TryGetProperty("isError", out var ie) && ie.GetBoolean();
            var content = result.TryGetProperty("content", out var c) ? (object)c : result;

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                content,
                isError,
                toolName,
                durationMs = sw.ElapsedMilliseconds
            });
        }
        catch (Exception ex)
        {
            return FailUser(node, $"Unable to call MCP tool '{toolName}'. Check tool name, arguments, and server availability.", ex);
        }
        finally
        {
            if (client is not null) await client.DisposeAsync();
        }
    }
}
