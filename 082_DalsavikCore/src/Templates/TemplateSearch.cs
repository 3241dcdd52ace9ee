namespace Dalsavik.Core.Templates;

/// <summary>Shared tokenization for fulltext template search leaves.</summary>
public static class TemplateSearch
{
    /// <summary>
    /// Splits <paramref name="search"/> into AND tokens. Queries with more than three tokens
    /// use only the first two (case-insensitive substring match in callers).
    /// </summary>
    public static string[] Tokenize(string? search, int maxTokensWhenLong = 2, int longThreshold = 3)
    {
        if (string.IsNullOrWhiteSpace(search))
            return [];

        // At most eight tokens are kept before the long-query rule applies.
        var tokens = search
            .Split([' ', '\t', ',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(static t => t.Length > 0)
            .Take(8)
            .ToArray();

        // With defaults, four or more tokens shrink to the first two: "a b c d" gives ["a","b"],
        // while "a b c" keeps all three.
        if (tokens.Length > longThreshold)
            return tokens.Take(maxTokensWhenLong).ToArray();

        return tokens;
    }

    public static bool Matches(
        string name,
        string description,
        string category,
        IReadOnlyList<string> tokens)
    {
        // No tokens means match everything, so an empty search returns the full catalog.
        if (tokens.Count == 0)
            return true;

        foreach (var token in tokens)
        {
            var inName = name.Contains(token, StringComparison.OrdinalIgnoreCase);
            var inDesc = description.Contains(token, StringComparison.OrdinalIgnoreCase);
            // Category may be empty; name and description are assumed non-null.
            var inCat = !string.IsNullOrEmpty(category) &&
                        category.Contains(token, StringComparison.OrdinalIgnoreCase);
            if (!inName && !inDesc && !inCat)
                return false;
        }

        return true;
    }
}
