/*
 * Splits text into overlapping chunks, preferring to end each chunk just after a newline or
 * sentence mark. Split handles one text. FromPages runs Split once per page and renumbers the
 * chunks so their indices run continuously across pages. Preview makes a one-line, truncated
 * snippet.
 */
using MemoryVault.Core.Models;

namespace MemoryVault.Core.Implementations;

public static class TextChunker
{
    public static IReadOnlyList<MemoryChunk> Split(string text, int chunkChars, int overlap, int? page = null)
    {
        var chunks = new List<MemoryChunk>();
        var normalized = (text ?? string.Empty).Replace("\r\n", "\n").Trim();
        if (normalized.Length == 0)
        {
            return chunks;
        }

        // Chunk size is raised to at least 200 and overlap is held to at most half of it.
        chunkChars = Math.Max(200, chunkChars);
        overlap = Math.Clamp(overlap, 0, chunkChars / 2);
        var index = 0;
        var start = 0;
        while (start < normalized.Length)
        {
            var length = Math.Min(chunkChars, normalized.Length - start);
            if (start + length < normalized.Length)
            {
                var window = normalized.AsSpan(start, length);
                var breakAt = window.LastIndexOfAny("\n.!?".AsSpan());
                // A break is used only if it falls at or beyond a third of the window. With 1200
                // characters, a break before index 400 is ignored and the hard cut is kept.
                if (breakAt >= chunkChars / 3)
                {
                    length = breakAt + 1;
                }
            }

            var chunkText = normalized.Substring(start, length).Trim();
            if (chunkText.Length > 0)
            {
                chunks.Add(new MemoryChunk { Index = index++, Page = page, Text = chunkText });
            }

            if (start + length >= normalized.Length)
            {
                break;
            }

            // Advances by the chunk length minus the overlap, with the overlap capped at half the
            // length. Length 1200 with overlap 160 advances 1040. Max(1, ...) guarantees progress.
            start += Math.Max(1, length - Math.Min(overlap, length / 2));
        }

        return chunks;
    }

    public static IReadOnlyList<MemoryChunk> FromPages(IReadOnlyList<(int Page, string Text)> pages, int chunkChars, int overlap)
    {
        var all = new List<MemoryChunk>();
        foreach (var (page, text) in pages)
        {
            foreach (var chunk in Split(text, chunkChars, overlap, page))
            {
                // Split numbers its chunks from zero on each call, so indices are rewritten here
                // to count across all pages.
                chunk.Index = all.Count;
                all.Add(chunk);
            }
        }

        return all;
    }

    public static string Preview(string text, int maxChars)
    {
        var collapsed = (text ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
        // The appended ellipsis makes a truncated result maxChars + 1 characters long.
        return collapsed.Length <= maxChars ? collapsed : collapsed.Substring(0, maxChars) + "…";
    }
}
