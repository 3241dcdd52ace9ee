/*
 * Builds the user prompt for a retrieval answer. It holds the question, then up to ten numbered
 * excerpts headed "[n] title" with an optional ", page=p", then a closing instruction.
 * ExtractiveModelProvider parses these headers and the line after [1].
 */
using System.Text;
using MemoryVault.Core.Models;

namespace MemoryVault.Core.Implementations;

internal static class RagPrompt
{
    public static string BuildUserPrompt(string question, IReadOnlyList<RetrievalHit> hits)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Question:");
        sb.AppendLine(question);
        sb.AppendLine();
        sb.AppendLine("Document excerpts (use the text to answer; do not only list titles):");

        var index = 1;
        // The limit counts distinct item ids across all hits, not only the ten shown. Hits from at
        // most two items allow 1400 characters per excerpt; three or more items allow 700.
        var perDocChars = hits.Select(h => h.Item.Id).Distinct(StringComparer.Ordinal).Count() <= 2 ? 1400 : 700;
        foreach (var hit in hits.Take(10))
        {
            // The hit's snippet is preferred, and the item's extracted text is used when the
            // snippet is null.
            var excerpt = Truncate(hit.Snippet ?? hit.Item.ExtractedText ?? string.Empty, perDocChars);
            if (string.IsNullOrWhiteSpace(excerpt))
            {
                excerpt = "(no text extracted)";
            }

            var page = hit.Page is { } p ? $", page={p}" : "";
            sb.AppendLine($"[{index}] {hit.Item.Title}{page}");
            sb.AppendLine(excerpt);
            sb.AppendLine();
            index++;
        }

        sb.AppendLine("Write a direct answer from the excerpts above.");
        return sb.ToString();
    }

    /// <summary>
    /// Line breaks become spaces, so each excerpt stays on the single line after its header. Text
    /// longer than max is cut to max characters plus an ellipsis, giving max + 1 characters.
    /// </summary>
    public static string Truncate(string text, int max)
    {
        var clean = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return clean.Length <= max ? clean : clean[..max] + "…";
    }
}
