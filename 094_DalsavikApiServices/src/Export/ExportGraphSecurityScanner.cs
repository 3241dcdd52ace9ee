/*
 * Decides whether an exported workflow needs approval support in its runtime. Two scans walk
 * nodes[].data.nodeType in the main graph and each child graph. One looks up every type in the
 * node registry and flags the ApprovalRequired or Critical security levels; the other flags any
 * type starting with "approval.". RequiresApprovalSupport ORs them, while
 * ManifestRequiresApprovalSupport infers the same answer from warning strings tagged DANGEROUS: or
 * APPROVAL:. Scans stop at the first match, and malformed JSON counts as no match.
 */
using System.Text.Json;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Api.Services.Export;

/// <summary>
/// Scans exported workflow graph JSON for nodes whose <see cref="NodeDefinition.SecurityLevel"/> gates
/// decisions on <c>bPermit</c> / <c>bDeny</c> output ports.
/// </summary>
public static class ExportGraphSecurityScanner
{
    /// <summary>
    /// The main graph is checked first, then the children, stopping at the first hit. A null child
    /// map means only the main graph is checked.
    /// </summary>
    public static bool ContainsApprovalGatedNode(string graphJson, IReadOnlyDictionary<int, string>? childGraphs, INodeRegistry registry)
    {
        if (GraphContainsApprovalGatedNode(graphJson, registry))
            return true;

        if (childGraphs is not null)
        {
            foreach (var child in childGraphs.Values)
            {
                if (GraphContainsApprovalGatedNode(child, registry))
                    return true;
            }
        }

        return false;
    }

    /// <summary>True when the graph uses <c>approval.*</c> activities (suspend/resume required).</summary>
    public static bool ContainsBusinessApprovalNode(string graphJson, IReadOnlyDictionary<int, string>? childGraphs = null)
    {
        if (GraphContainsBusinessApprovalNode(graphJson))
            return true;

        if (childGraphs is not null)
        {
            foreach (var child in childGraphs.Values)
            {
                if (GraphContainsBusinessApprovalNode(child))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The registry scan runs first, and the prefix scan runs only if it finds nothing. Each scan
    /// parses the same JSON again.
    /// </summary>
    public static bool RequiresApprovalSupport(string graphJson, IReadOnlyDictionary<int, string>? childGraphs, INodeRegistry registry) =>
        ContainsApprovalGatedNode(graphJson, childGraphs, registry)
        || ContainsBusinessApprovalNode(graphJson, childGraphs);

    /// <summary>
    /// The prefix test ignores case, so "approval:" also matches. An empty warning list gives
    /// false.
    /// </summary>
    public static bool ManifestRequiresApprovalSupport(IEnumerable<string> warnings) =>
        warnings.Any(w =>
            w.StartsWith("DANGEROUS:", StringComparison.OrdinalIgnoreCase) ||
            w.StartsWith("APPROVAL:", StringComparison.OrdinalIgnoreCase));

    private static bool GraphContainsBusinessApprovalNode(string graphJson)
    {
        if (string.IsNullOrWhiteSpace(graphJson))
            return false;

        try
        {
            using var doc = JsonDocument.Parse(graphJson);
            // A root without a "nodes" property means there are no nodes to flag.
            if (!doc.RootElement.TryGetProperty("nodes", out var nodes))
                return false;

            foreach (var node in nodes.EnumerateArray())
            {
                if (!node.TryGetProperty("data", out var data) ||
                    !data.TryGetProperty("nodeType", out var typeEl))
                    continue;

                // The "approval." prefix test ignores case, so "Approval.Request" also counts.
                var nodeType = typeEl.GetString();
                if (nodeType is not null &&
                    nodeType.StartsWith("approval.", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        catch (JsonException)
        {
        }

        return false;
    }

    private static bool GraphContainsApprovalGatedNode(string graphJson, INodeRegistry registry)
    {
        if (string.IsNullOrWhiteSpace(graphJson))
            return false;

        try
        {
            using var doc = JsonDocument.Parse(graphJson);
            if (!doc.RootElement.TryGetProperty("nodes", out var nodes))
                return false;

            foreach (var node in nodes.EnumerateArray())
            {
                if (!node.TryGetProperty("data", out var data) ||
                    !data.TryGetProperty("nodeType", out var typeEl))
                    continue;

                var nodeType = typeEl.GetString();
                if (string.IsNullOrWhiteSpace(nodeType))
                    continue;

                // Node types the registry does not know are skipped, so they never flag the graph.
                var def = registry.Get(nodeType);
                if (def is null)
                    continue;

                // Only these two levels flag a node; any other level leaves the scan going.
                if (def.SecurityLevel is SecurityLevel.ApprovalRequired or SecurityLevel.Critical)
                    return true;
            }
        }
        catch (JsonException)
        {
        }

        return false;
    }
}
