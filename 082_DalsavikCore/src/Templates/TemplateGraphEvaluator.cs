using System.Text.Json;
using Dalsavik.Core.Engine;

namespace Dalsavik.Core.Templates;

/// <summary>
/// Determines whether a template graph is safe to deploy on Dalsavik Cloud by inspecting
/// every node's registry declaration (<c>CloudCompatible</c>) —
/// no need to load or instantiate actual node instances.
/// </summary>
public static class TemplateGraphEvaluator
{
    /// <summary>
    /// Returns <c>true</c> when every node in the graph is registered and
    /// <see cref="Dalsavik.Core.Connectors.NodeDefinition.CloudCompatible"/>.
    /// </summary>
    public static bool IsCloudReady(string graphJson, INodeRegistry registry)
    {
        // Any unregistered node type counts as incompatible, so an empty result means every
        // extracted type resolved to a cloud-compatible definition.
        var bad = GetIncompatibleNodeTypes(graphJson, registry);
        return bad.Count == 0;
    }

    public static IReadOnlyList<string> GetIncompatibleNodeTypes(string graphJson, INodeRegistry registry)
    {
        var incompatible = new List<string>();

        // Duplicate node types are reported once per occurrence; callers needing distinct names
        // must dedupe.
        foreach (var nodeType in ExtractNodeTypes(graphJson))
        {
            var def = registry.Get(nodeType);
            if (def is null || !def.CloudCompatible)
                incompatible.Add(nodeType);
        }

        return incompatible;
    }

    /// <summary>
    /// Lazily yields types. Empty, whitespace or malformed JSON and a missing or non-array "nodes"
    /// all yield nothing, which makes such graphs count as cloud ready.
    /// </summary>
    public static IEnumerable<string> ExtractNodeTypes(string graphJson)
    {
        if (string.IsNullOrWhiteSpace(graphJson))
            yield break;

        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(graphJson);
        }
        catch (JsonException)
        {
            yield break;
        }

        // The document is disposed only after enumeration finishes or is abandoned, so elements
        // stay valid while yielding.
        using (doc)
        {
            if (!doc.RootElement.TryGetProperty("nodes", out var nodes) ||
                nodes.ValueKind != JsonValueKind.Array)
            {
                yield break;
            }

            foreach (var node in nodes.EnumerateArray())
            {
                if (node.TryGetProperty("data", out var data) &&
                    data.TryGetProperty("nodeType", out var nodeTypeEl))
                {
                    // GetString throws when "nodeType" is a number or object; only string or null
                    // values are tolerated.
                    var nodeType = nodeTypeEl.GetString();
                    if (!string.IsNullOrWhiteSpace(nodeType))
                        yield return nodeType;
                }
            }
        }
    }
}
