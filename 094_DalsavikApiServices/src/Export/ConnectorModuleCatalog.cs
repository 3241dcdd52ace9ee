/*
 * Collects the distinct node type names used across a set of workflow graph JSON strings, compared
 * case-insensitively. Each graph's top-level "nodes" array is walked, and ResolveNodeType picks
 * one name per node. Blank graphs, graphs without "nodes" and unparsable JSON are skipped.
 */
using System.Text.Json;

namespace Dalsavik.Api.Services.Export;

/// <summary>
/// Extracts distinct logic node types from saved workflow graphs.
/// </summary>
public static class ConnectorModuleCatalog
{
    public static HashSet<string> ExtractNodeTypes(IEnumerable<string> graphJsons)
    {
        // Case-insensitive, so "Delay" and "delay" count once, keeping the first spelling seen.
        var types = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var json in graphJsons)
        {
            if (string.IsNullOrWhiteSpace(json))
                continue;

            try
            {
                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("nodes", out var nodes))
                    continue;

                foreach (var node in nodes.EnumerateArray())
                {
                    var nodeType = ResolveNodeType(node);
                    if (!string.IsNullOrWhiteSpace(nodeType))
                        types.Add(nodeType);
                }
            }
            catch (JsonException)
            {
                // Malformed graph — skip.
            }
        }

        return types;
    }

    /// <summary>
    /// Prefers data.nodeType, then the node's "type"; the types workflowNode, switchNode and
    /// stickyNote yield null. For example, {"type":"delay"} gives "delay", while
    /// {"type":"stickyNote"} adds nothing.
    /// </summary>
    private static string? ResolveNodeType(JsonElement node)
    {
        if (node.TryGetProperty("data", out var data)
            && data.TryGetProperty("nodeType", out var nt))
        {
            var typed = nt.GetString();
            if (!string.IsNullOrWhiteSpace(typed))
                return typed;
        }

        if (node.TryGetProperty("type", out var t))
        {
            var typeName = t.GetString();
            if (string.IsNullOrWhiteSpace(typeName))
                return null;
            if (typeName.Equals("workflowNode", StringComparison.OrdinalIgnoreCase)
                || typeName.Equals("switchNode", StringComparison.OrdinalIgnoreCase)
                || typeName.Equals("stickyNote", StringComparison.OrdinalIgnoreCase))
                return null;
            return typeName;
        }

        return null;
    }
}
