/*
 * Runs the mcpResource step. It checks the resourceUri setting and, in dry-run mode, returns
 * canned content without contacting any server; otherwise it opens a fresh MCP session, reads the
 * resource and reports its contents. The client lives only for this call and is disposed in
 * finally, which also stops a stdio server process.
 */
using System.Text.Json;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Ai;

/// <summary>Reads a resource from an MCP server by URI.</summary>
public sealed class McpResourceExecutor : McpExecutorBase
{
    public override string CapabilityId => "mcpResource";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var resourceUri = s.GetValueOrDefault("resourceUri")?.ToString();
        if (string.IsNullOrWhiteSpace(resourceUri))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Resource URI is required.");

        // Dry-run returns before transport validation, so it succeeds even with incomplete
        // connection settings.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                contents = new[] { new { uri = resourceUri, mimeType = "text/plain", text = "[dry-run resource content]" } },
                uri = resourceUri,
                dryRun = true
            });

        if (!ValidateTransportSettings(s, out var validationError))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, validationError!);

        McpClient? client = null;
        try
        {
            client = CreateClient(s);
            await client.ConnectAsync(ct);
            var result = await client.ReadResourceAsync(resourceUri, ct);

            // Uses the contents member when present, otherwise the whole result.
            var contents = result.TryGetProperty("contents", out var cp) ? (object)cp : result;

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                contents,
                uri = resourceUri
            });
        }
        catch (Exception ex)
        {
            // Any failure in connecting, handshaking or reading, including timeouts, becomes a
            // failed step with this user-facing message.
            return FailUser(node, $"Unable to read MCP resource '{resourceUri}'. Check the URI and server availability.", ex);
        }
        finally
        {
            if (client is not null) await client.DisposeAsync();
        }
    }
}
