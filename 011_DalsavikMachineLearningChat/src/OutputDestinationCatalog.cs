using System.Text.RegularExpressions;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Dalsavik.MachineLearning.Chat.Deployment;

namespace Dalsavik.MachineLearning.Chat;

/// <summary>
/// Output catalog IS the <see cref="INodeRegistry"/>, narrowed to DESTINATIONS
/// so the model can't propose sources/middleware. No hardcoded connector lists.
///
/// Resolution prefers an exact nodeType / display-name match, then a
/// **whole-token** score on display/capability/connector/nodeType vs the user's
/// prose. Generic verbs (send/post/write) never count as markers.
/// Markers are whole tokens (word boundary before and after), not a raw substring
/// (no "post" matching in "composition").
/// </summary>
public sealed class OutputDestinationCatalog : IOutputDestinationCatalog
{
    private readonly INodeRegistry _registry;
    private readonly IWorkflowNodeAvailability? _availability;

    public OutputDestinationCatalog(INodeRegistry registry, IWorkflowNodeAvailability? availability = null)
    {
        _registry = registry;
        _availability = availability;
    }

    /// <summary>A missing or bare "file"/"http"/"database" output type is too vague
    /// to bind a destination, so a prose-resolved real destination may replace it.</summary>
    public bool IsWeakDefault(string? outputType) =>
        string.IsNullOrWhiteSpace(outputType)
        || outputType is "file" or "http" or "database";

    public IReadOnlyList<string> GetSuggestionLabels(int max = 12) =>
        EnumerateDestinations().Select(d => d.DisplayName).Distinct(StringComparer.OrdinalIgnoreCase).Take(Math.Clamp(max, 1, 30)).ToList();

    public string BuildModelVocabulary(int max = 40)
    {
        // The count is clamped to 1..80 before joining so the vocabulary string stays bounded.
        IEnumerable<string> lines = EnumerateDestinations().Take(Math.Clamp(max, 1, 80))
            .Select(d => $"{d.NodeType} ({d.DisplayName})");
        // Cap string size — 80 dotted names must not balloon model context.
        return string.Join(", ", lines);
    }

    /// <summary>Same capability as <paramref name="nodeType"/>, different nodeType
    /// (another Database connector, not the same SqlServer).</summary>
    public IReadOnlyList<(string NodeType, string DisplayName)> SuggestAlternatives(string? nodeType, int max = 5)
    {
        if (string.IsNullOrWhiteSpace(nodeType)) return Array.Empty<(string, string)>();
        // Capability is the part after the first dot, matching how EnumerateDestinations derives
        // CapabilityId; an undotted type is its own capability.
        string cap = nodeType.Contains('.') ? nodeType[(nodeType.IndexOf('.') + 1)..] : nodeType;
        return EnumerateDestinations()
            .Where(d => !d.NodeType.Equals(nodeType, StringComparison.OrdinalIgnoreCase))
            .Where(d => d.CapabilityId.Equals(cap, StringComparison.OrdinalIgnoreCase)
                        || d.NodeType.EndsWith("." + cap, StringComparison.OrdinalIgnoreCase))
            .Select(d => (d.NodeType, d.DisplayName))
            .Take(Math.Clamp(max, 1, 10))
            .ToList();
    }

    public string? ResolveNodeType(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        string q = raw.Trim();
        // Materialized once because both the exact pass and the scoring pass walk the list.
        var destinations = EnumerateDestinations().ToList();
        if (destinations.Count == 0) return null;

        // 1. Exact nodeType / displayName (model often emits full type id).
        if (q.Length <= 96)
        {
            var exact = destinations.FirstOrDefault(d => d.NodeType.Equals(q, StringComparison.OrdinalIgnoreCase));
            if (exact is not null) return exact.NodeType;
            var byName = destinations.FirstOrDefault(d => d.DisplayName.Equals(q, StringComparison.OrdinalIgnoreCase));
            if (byName is not null) return byName.NodeType;
        }

        // 2. Whole-token score vs distinctive display/capability/connector/type tokens in prose.
        return InferFromProse(q, destinations);
    }

    private static string? InferFromProse(string message, List<DestinationHit> destinations)
    {
        DestinationHit? best = null;
        int bestScore = 0;

        foreach (var d in destinations)
        {
            int score = ScoreAgainstProse(d, message);
            // Strict greater-than keeps the earliest destination on a tie, so registry order
            // decides between equal scores.
            if (score > bestScore)
            {
                bestScore = score;
                best = d;
            }
        }

        // A best score under 6 means no marker matched and no display-name phrase was found, so
        // the caller gets null rather than a weak guess.
        if (bestScore < 6) return null;

        return best!.NodeType;
    }

    private static int ScoreAgainstProse(DestinationHit d, string message)
    {
        int score = 0;
        string lower = message.ToLowerInvariant();
        foreach (string marker in SignificantMarkers(d))
        {
            if (!ContainsWholeToken(lower, marker)) continue;
            // Each matched marker adds 3 plus its length capped at 6, so a 4-letter token scores 7
            // and any token of 6 or more letters scores 9; one marker alone already clears the
            // threshold of 6.
            score += 3 + Math.Min(marker.Length, 6);
        }

        // Whole display-name phrase match.
        if (d.DisplayName.Length >= 5 && lower.Contains(d.DisplayName.ToLowerInvariant(), StringComparison.Ordinal))
            score += 8;

        return score;
    }

    /// <summary>Distinctive tokens from manifest metadata — never a fixed alias dictionary.</summary>
    private static IEnumerable<string> SignificantMarkers(DestinationHit d)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string field in new[] { d.DisplayName, d.CapabilityId, d.ConnectorId, d.NodeType })
        foreach (string tok in Tokenize(SplitCamelAndDots(field)))
        {
            // Tokens under 4 letters and generic verbs are dropped because they would match almost
            // any prose.
            if (tok.Length < 4 || GenericMarkers.Contains(tok)) continue;
            // The set keeps a token repeated across display name, capability, connector and type
            // from being scored more than once.
            if (seen.Add(tok)) yield return tok;
        }
    }

    private IEnumerable<DestinationHit> EnumerateDestinations()
    {
        // The registry's node definitions, filtered to available destinations.
        foreach (NodeDefinition c in _registry.GetAll())
        {
            if (!IsDestinationCandidate(c)) continue;
            // With no availability service every registry destination is listed; with one,
            // unavailable types are hidden from all lookups.
            if (_availability is not null && !_availability.IsNodeAvailable(c.NodeType)) continue;
            yield return new DestinationHit(
                c.NodeType,
                string.IsNullOrWhiteSpace(c.DisplayName) ? c.NodeType : c.DisplayName,
                c.ConnectorId,
                c.NodeType.Contains('.') ? c.NodeType[(c.NodeType.IndexOf('.') + 1)..] : c.NodeType);
        }
    }

    private static bool IsDestinationCandidate(NodeDefinition node)
    {
        if (string.IsNullOrWhiteSpace(node.NodeType)) return false;
        // Nodes without an input cannot receive data, so sources are excluded whatever their
        // capability type.
        if (!node.HasInput) return false; // sink shape, not a data source
        return node.CapabilityType is CapabilityType.Destination
            or CapabilityType.Messaging
            or CapabilityType.Management
            or CapabilityType.Security;
    }

    private static bool ContainsWholeToken(string haystackLower, string tokenLower)
    {
        string needle = tokenLower.ToLowerInvariant();
        int idx = 0;
        while ((idx = haystackLower.IndexOf(needle, idx, StringComparison.Ordinal)) >= 0)
        {
            // Letters and digits on either side reject partial hits, so "post" inside
            // "composition" does not count.
            bool boundaryBefore = idx == 0 || !char.IsLetterOrDigit(haystackLower[idx - 1]);
            int end = idx + needle.Length;
            bool boundaryAfter = end >= haystackLower.Length || !char.IsLetterOrDigit(haystackLower[end]);
            if (boundaryBefore && boundaryAfter) return true;
            // Skipping past the whole match avoids rescanning the same position forever;
            // overlapping later hits starting inside it are not checked.
            idx += needle.Length;
        }
        return false;
    }

    private static string SplitCamelAndDots(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        // The camel-case split runs before lowercasing in Tokenize; after it, "SqlServer" would
        // stay one token.
        return Regex.Replace(text, "([a-z])([A-Z])", "$1 $2")
            .Replace('.', ' ')
            .Replace('_', ' ')
            .Replace('-', ' ');
    }

    private static List<string> Tokenize(string text) =>
        text.ToLowerInvariant().Split(new[] { ' ', '-', '_', '/', '(', ')', ',', '.', ':', ';', '@' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(p => p.Length >= 2)
            .Where(p => p is not ("to" or "an" or "or" or "the" or "and" or "for" or "a" or "with")).ToList();

    private static readonly HashSet<string> GenericMarkers = new(StringComparer.OrdinalIgnoreCase)
    {
        "send", "post", "write", "read", "create", "update", "get", "set",
        "call", "run", "generic", "outbound", "inbound", "request", "response",
        "message", "data", "file", "node", "action", "integration", "service",
        "client", "server", "test", "connection",
    };

    private sealed record DestinationHit(string NodeType, string DisplayName, string ConnectorId, string CapabilityId);
}
