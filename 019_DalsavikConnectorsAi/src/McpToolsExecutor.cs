/*
 * Runs the mcpTools step, which lists the tools an MCP server offers. In dry-run mode it returns
 * two fixed sample tools without connecting. Otherwise it validates the transport settings, opens
 * a short-lived client and performs the handshake, then reports the tool list, its length and the
 * server name and version captured during initialize.
 */
using System.Text.Json;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Ai;

/// <summary>Discovers available tools from an MCP server.</summary>
public sealed class McpToolsExecutor : McpExecutorBase
{
    public override string CapabilityId => "mcpTools";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;

        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                tools = new[]
                {
                    new { name = "example_tool", description = "An example tool", inputSchema = new { type = "object" } },
                    new { name = "another_tool", description = "Another example", inputSchema = new { type = "object" } }
                },
                count = 2,
                serverName = "dry-run-server",
                serverVersion = "1.0.0",
                dryRun = true
            });

        if (!ValidateTransportSettings(s, out var validationError))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, validationError!);

        McpClient? client = null;
        try
        {
            client = CreateClient(s);
            await client.ConnectAsync(ct);
            var result = await client.ListToolsAsync(ct);

            // Falls back to the whole result when there is no tools member. Count is the array
            // length, or 0 when the value is not an array, so an object result gives 0.
            var tools = result.TryGetProperty("tools", out var tp) ? tp : result;
            var count = tools.ValueKind == JsonValueKind.Array ? tools.GetArrayLength() : 0;

            // ServerName and ServerVersion are null when the server's initialize reply had no
            // serverInfo object.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                tools,
                count,
                serverName = client.ServerName,
                serverVersion = client.ServerVersion
            });
        }
        catch (Exception ex)
        {
            return FailUser(node, "Unable to connect to the MCP server. Check transport settings and server availability.", ex);
        }
        finally
        {
            if (client is not null) await client.DisposeAsync();
        }
    }
}
