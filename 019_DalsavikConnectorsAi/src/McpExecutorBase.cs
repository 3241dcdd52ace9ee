/*
 * Gives the MCP executors a shared way to build an McpClient from a node's settings dictionary and
 * to check those settings before connecting.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connectors.Ai;

public abstract class McpExecutorBase : AiExecutorBase
{
    protected static McpClient CreateClient(Dictionary<string, object?> settings)
    {
        var transport = settings.GetValueOrDefault("mcpTransport")?.ToString() ?? "stdio";
        var command = settings.GetValueOrDefault("mcpCommand")?.ToString();
        var args = settings.GetValueOrDefault("mcpArgs")?.ToString();
        var sseUrl = settings.GetValueOrDefault("mcpSseUrl")?.ToString();
        // An absent or unparsable mcpTimeoutMs gives 30000 ms. A parsed 0 or negative value is
        // passed on, and McpClient turns it into 10000.
        var timeoutMs = int.TryParse(settings.GetValueOrDefault("mcpTimeoutMs")?.ToString(), out var mt) ? mt : 30000;
        return new McpClient(transport, command, args, sseUrl, timeoutMs);
    }

    protected static bool ValidateTransportSettings(Dictionary<string, object?> settings, out string? error)
    {
        var transport = settings.GetValueOrDefault("mcpTransport")?.ToString() ?? "stdio";
        if (transport == "stdio")
        {
            var command = settings.GetValueOrDefault("mcpCommand")?.ToString();
            if (string.IsNullOrWhiteSpace(command))
            {
                error = "MCP stdio transport requires a Command (on-premises / runtime — use SSE transport in cloud).";
                return false;
            }
        }

        // Transports other than stdio and sse pass validation, yet McpClient treats every value
        // except sse as stdio and then needs a command.
        if (transport == "sse")
        {
            var url = settings.GetValueOrDefault("mcpSseUrl")?.ToString();
            if (string.IsNullOrWhiteSpace(url))
            {
                error = "MCP SSE transport requires a Server URL.";
                return false;
            }
        }

        error = null;
        return true;
    }
}
