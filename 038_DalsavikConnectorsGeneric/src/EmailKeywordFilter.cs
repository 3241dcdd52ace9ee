/*
 * Splits a raw keyword string on commas, semicolons or pipes, then tests whether an email's
 * subject and body contain any or all of the keywords, ignoring case.
 */
namespace Dalsavik.Connectors.Generic;

public static class EmailKeywordFilter
{
    public static IReadOnlyList<string> ParseKeywords(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return [];
        }

        return raw.Split(
                [',', ';', '|'],
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(k => k.Length > 0)
            .ToArray();
    }

    public static bool Matches(string subject, string bodyText, IReadOnlyList<string> keywords, bool matchAll)
    {
        // An empty keyword list matches every email.
        if (keywords.Count == 0)
        {
            return true;
        }

        // The newline keeps the end of the subject and the start of the body from forming a false
        // match.
        var haystack = $"{subject}\n{bodyText}";
        if (!matchAll)
        {
            return keywords.Any(k => haystack.Contains(k, StringComparison.OrdinalIgnoreCase));
        }

        return keywords.All(k => haystack.Contains(k, StringComparison.OrdinalIgnoreCase));
    }
}
