namespace Dalsavik.Core.Connectors;

/// <summary>
/// Stable node type prefix for user-defined components (behavioral modules).
/// </summary>
public static class CustomComponentNodeTypes
{
    /// <summary>
    /// Matching is case-insensitive, so "Custom.x" also counts as custom.
    /// </summary>
    public const string Prefix = "custom.";

    /// <summary>
    /// Null, empty or whitespace types are never custom.
    /// </summary>
    public static bool IsCustomNodeType(string nodeType) =>
        !string.IsNullOrWhiteSpace(nodeType) &&
        nodeType.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>Node types referenced by <c>custom.</c> prefix that are not registered.</summary>
    public static string[] FindMissing(
        IEnumerable<string> nodeTypes,
        Func<string, bool> isRegistered)
    {
        // Null sequences throw up front, rather than lazily during enumeration.
        ArgumentNullException.ThrowIfNull(nodeTypes);
        ArgumentNullException.ThrowIfNull(isRegistered);
        // Deduplicated ordinally before the registry callback, so each distinct spelling is
        // checked once; types differing only in case are both reported.
        return nodeTypes
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Distinct(StringComparer.Ordinal)
            .Where(t => IsCustomNodeType(t) && !isRegistered(t))
            .ToArray();
    }
}
