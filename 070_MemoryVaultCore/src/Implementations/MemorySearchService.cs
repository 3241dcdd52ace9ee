/*
 * Finds memory items for one user and workspace by merging keyword chunk hits, title and metadata
 * hits, and embedding-similarity hits into a single score-ranked list, with a plain keyword
 * fallback when nothing survives the filters. It also lists recent items filtered by amount,
 * resolves a document from a name or path by scoring titles and file paths, and loads one
 * document's chunks as hits. Static helpers pull a document reference out of a question and detect
 * content questions. Every instance query checks the scope through MemoryScope.EnsureScope before
 * touching the store or index, and passes that same user and workspace to each store and index
 * call.
 */
using System.Text.RegularExpressions;
using MemoryVault.Core.Abstractions;
using MemoryVault.Core.Models;

namespace MemoryVault.Core.Implementations;

/// <summary>
/// Hybrid retrieval over the memory vault: keyword search plus vector ranking.
/// </summary>
public sealed class MemorySearchService
{
    private readonly IMemoryStore _store;
    private readonly IChunkIndex _chunks;
    private readonly IEmbeddingProvider _embeddings;

    public MemorySearchService(IMemoryStore store, IChunkIndex chunks, IEmbeddingProvider embeddings)
    {
        _store = store;
        _chunks = chunks;
        _embeddings = embeddings;
    }

    /// <summary>
    /// Runs up to four passes in order: chunk keyword search per token, item keyword search per
    /// token, one embedding-similarity pass over chunks, and, only if nothing was ranked, a smaller
    /// per-token item search. With TopN 8 the limits are 32 chunk keyword hits, 16 item hits and 24
    /// similarity hits per call.
    /// </summary>
    public async Task<IReadOnlyList<RetrievalHit>> SearchAsync(string userId, string workspaceId, string query, MemorySearchOptions? options = null, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(query);
        options ??= new MemorySearchOptions();

        // Keyed by item id, so each item appears once; only MergeChunkMatchAsync can replace an
        // entry, while the item-level passes use TryAdd and never overwrite one.
        var ranked = new Dictionary<string, RetrievalHit>(StringComparer.Ordinal);

        foreach (var token in Tokenize(query))
        {
            // Each token is searched on its own, and the floors of 24 here, 12 for items and 16
            // for similarity keep a small TopN from starving the merge of candidates.
            var chunkHits = await _chunks.SearchByKeywordAsync(userId, workspaceId, token, Math.Max(options.TopN * 4, 24), cancellationToken).ConfigureAwait(false);
            foreach (var match in chunkHits)
            {
                await MergeChunkMatchAsync(match).ConfigureAwait(false);
            }
        }

        foreach (var token in Tokenize(query))
        {
            var itemHits = await _store.SearchByKeywordAsync(userId, workspaceId, token, Math.Max(options.TopN * 2, 12), cancellationToken).ConfigureAwait(false);
            foreach (var item in itemHits.Where(i => PassesFilter(i, options)))
            {
                // TryAdd keeps any chunk-based hit already present, so the fixed 0.42 score
                // applies only to items no chunk matched, and the snippet is the item's extracted
                // text rather than a chunk.
                ranked.TryAdd(item.Id, new RetrievalHit
                {
                    Item = item,
                    Score = 0.42f,
                    Reason = "title+metadata",
                    Snippet = item.ExtractedText
                });
            }
        }

        // The whole query, not its tokens, is embedded once for the similarity pass.
        var vector = await _embeddings.EmbedAsync(query, cancellationToken).ConfigureAwait(false);
        var semanticChunks = await _chunks.SearchBySimilarityAsync(userId, workspaceId, vector, Math.Max(options.TopN * 3, 16), cancellationToken).ConfigureAwait(false);
        foreach (var match in semanticChunks)
        {
            await MergeChunkMatchAsync(match).ConfigureAwait(false);
        }

        // Reached only when nothing came back or every hit failed PassesFilter; it asks for
        // exactly TopN items per token and scores them 0.30, below the 0.42 title+metadata score.
        if (ranked.Count == 0)
        {
            foreach (var token in Tokenize(query))
            {
                var fallback = await _store.SearchByKeywordAsync(userId, workspaceId, token, options.TopN, cancellationToken).ConfigureAwait(false);
                foreach (var item in fallback.Where(i => PassesFilter(i, options)))
                {
                    ranked.TryAdd(item.Id, new RetrievalHit { Item = item, Score = 0.30f, Reason = "keyword", Snippet = item.ExtractedText });
                }
            }
        }

        // Take uses at least 1, so a TopN of zero or less still returns the single best hit when
        // there is one.
        return ranked.Values
            .OrderByDescending(hit => hit.Score)
            .Take(Math.Max(1, options.TopN))
            .ToList();

        // Local function that shares ranked, options and the scope with SearchAsync; each match
        // costs one store lookup by the chunk's item id, and items that are missing or fail the
        // filter are dropped.
        async Task MergeChunkMatchAsync(ChunkMatch match)
        {
            var item = await _store.GetByIdAsync(userId, workspaceId, match.Chunk.ItemId, cancellationToken).ConfigureAwait(false);
            if (item is null || !PassesFilter(item, options))
            {
                return;
            }

            if (ranked.TryGetValue(item.Id, out var existing))
            {
                // A match weaker than the current entry is ignored entirely; an equal score still
                // goes on to merge.
                if (match.Score < existing.Score)
                {
                    return;
                }

                // Keeps the higher score plus a 0.08 bonus capped at 1, joins the reasons with
                // '+', and prefers the new chunk's page and text. Example: an existing 0.42 entry
                // and a 0.60 chunk give 0.68; the same 0.60 chunk seen again is then below 0.68
                // and ignored.
                ranked[item.Id] = new RetrievalHit
                {
                    Item = item,
                    Score = Math.Min(1f, Math.Max(existing.Score, match.Score) + 0.08f),
                    Reason = $"{existing.Reason}+{match.Reason}",
                    Page = match.Chunk.Page ?? existing.Page,
                    Snippet = match.Chunk.Text
                };
                return;
            }

            // A first match for an item keeps the chunk's own score, reason, page and text.
            ranked[item.Id] = new RetrievalHit
            {
                Item = item,
                Score = match.Score,
                Reason = match.Reason,
                Page = match.Chunk.Page,
                Snippet = match.Chunk.Text
            };
        }
    }

    /// <summary>Structured query (latest / biggest spend) without requiring a search term.</summary>
    public async Task<IReadOnlyList<MemoryItem>> ListRecentAsync(string userId, string workspaceId, StructuredSearchFilters.ParsedQuery parsed, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        // Fetches five times parsed.TopN, at least 40, sorted by "updated" in the store, because
        // the amount filter runs in memory afterwards; with TopN 10 it fetches 50 and keeps the
        // first 10 within MinTotal and MaxTotal.
        var fetch = Math.Max(parsed.TopN * 5, 40);
        var query = new MemoryQuery
        {
            TopN = fetch,
            Category = parsed.Category,
            SortBy = "updated"
        };

        var items = await _store.QueryAsync(userId, workspaceId, query, cancellationToken).ConfigureAwait(false);
        return items
            .Where(i => StructuredSearchFilters.MatchesAmount(i, parsed.MinTotal, parsed.MaxTotal))
            .Take(Math.Max(1, parsed.TopN))
            .ToList();
    }

    /// <summary>Resolve a document by name/title/path — independent of semantic search ranking.</summary>
    public async Task<IReadOnlyList<MemoryItem>> FindByDocumentRefAsync(
        string userId,
        string workspaceId,
        string documentRef,
        int topN = 5,
        CancellationToken cancellationToken = default)
    {
        // This overload excludes deleted items by passing DeletedItemsFilter.Exclude.
        return await FindByDocumentRefAsync(
            userId,
            workspaceId,
            documentRef,
            DeletedItemsFilter.Exclude,
            topN,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A blank reference returns an empty list without querying. Otherwise the 200 items the store
    /// returns are scored against the reference, and the topN with a positive score come back, best
    /// first, with newer CreatedAt breaking ties.
    /// </summary>
    public async Task<IReadOnlyList<MemoryItem>> FindByDocumentRefAsync(
        string userId,
        string workspaceId,
        string documentRef,
        DeletedItemsFilter deleted,
        int topN = 5,
        CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        if (string.IsNullOrWhiteSpace(documentRef))
        {
            return Array.Empty<MemoryItem>();
        }

        var needle = NormalizeDocRef(documentRef);
        // needle is the whole normalized reference, while fileName is only the last path segment
        // of the trimmed, unquoted reference, so "/docs/lease.pdf" yields "lease.pdf".
        var fileName = Path.GetFileName(documentRef.Trim().Trim('"'));
        var items = await _store.QueryAsync(userId, workspaceId, new MemoryQuery { TopN = 200, Deleted = deleted }, cancellationToken).ConfigureAwait(false);
        return items
            .Select(item => new { Item = item, Score = ScoreDocMatch(item, needle, fileName) })
            .Where(x => x.Score > 0f)
            .OrderByDescending(x => x.Score)
            .ThenByDescending(x => x.Item.CreatedAt)
            .Take(Math.Max(1, topN))
            .Select(x => x.Item)
            .ToList();
    }

    /// <summary>
    /// Returns up to topN chunks in index order, scored 1, 0.98, 0.96 and so on, so that sorting by
    /// score keeps that order. With no chunks it returns one 0.50 "preview" hit built from the
    /// extracted text, or nothing if that text is blank.
    /// </summary>
    public async Task<IReadOnlyList<RetrievalHit>> LoadDocumentChunksAsync(string userId, string workspaceId, MemoryItem item, int topN = 8, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        var chunks = await _chunks.ListByItemAsync(userId, workspaceId, item.Id, topN, cancellationToken).ConfigureAwait(false);
        if (chunks.Count == 0)
        {
            var preview = item.ExtractedText;
            if (string.IsNullOrWhiteSpace(preview))
            {
                return Array.Empty<RetrievalHit>();
            }

            return new[]
            {
                new RetrievalHit
                {
                    Item = item,
                    Score = 0.50f,
                    Reason = "preview",
                    Snippet = preview
                }
            };
        }

        return chunks.Select((chunk, i) => new RetrievalHit
        {
            Item = item,
            Score = 1f - (i * 0.02f),
            Reason = "document-chunk",
            Page = chunk.Page,
            Snippet = chunk.Text
        }).ToList();
    }

    /// <summary>
    /// Extract a document/file name from conversational prompts like
    /// "what does the document with the name test: contain".
    /// </summary>
    public static string? ExtractDocumentRef(string? question)
    {
        // Tries the patterns in a fixed order and returns the first hit: quoted text, "<kind> with
        // the name/title X", "named/called X", a file path, then "<kind> X" at the end; it returns
        // null when none match.
        if (string.IsNullOrWhiteSpace(question))
        {
            return null;
        }

        // Opens on a straight or curly double quote, or on an apostrophe with no letter before it,
        // so "what's" does not open a quote. The body must be two or more non-quote characters, so
        // "open 'lease plan'" gives lease plan.
        var quoted = Regex.Match(question, "(?:[\"“”]|(?<!\\p{L})')([^\"“”']{2,})[\"“”']");
        if (quoted.Success)
        {
            return quoted.Groups[1].Value.Trim();
        }

        // "document with the name test: contain" / "file named test –"
        var namedWith = Regex.Match(
            question,
            @"\b(?:document|file|pdf|presentation|invoice|contract|photo)\s+with\s+(?:the\s+)?(?:name|title)\s+[""']?(?<name>[^:""'\n,]{1,80}?)[""']?(?:\s*:|\s*$|,|\s+(?:is|and)\b)",
            RegexOptions.IgnoreCase);
        // The name is matched lazily up to 80 characters and stops at a colon, comma, end of text
        // or a following "is"/"and", so "file with the name budget, please" yields budget.
        if (namedWith.Success)
        {
            return namedWith.Groups["name"].Value.Trim().Trim('"', '\'');
        }

        var named = Regex.Match(
            question,
            @"\b(?:named|called|intitulat[aă]?)\s+[""']?(?<name>[^:""'\n,]{1,80}?)[""']?(?:\s*:|\s*$|,)",
            RegexOptions.IgnoreCase);
        // Needs no document word and does not stop at "is"/"and"; "the one called Q3 plan, please"
        // gives Q3 plan.
        if (named.Success)
        {
            return named.Groups["name"].Value.Trim().Trim('"', '\'');
        }

        var pathish = Regex.Match(question, @"([A-Za-z]:\\[^\s""']+\.(?:pdf|png|jpe?g|webp|docx?|txt)|/(?:[^\s""']+\.(?:pdf|png|jpe?g|webp|docx?|txt)))", RegexOptions.IgnoreCase);
        // Matches a drive-letter or slash-rooted path with no spaces or quotes that ends in pdf,
        // png, jpg/jpeg, webp, doc/docx or txt; "open /scans/bill.pdf now" gives /scans/bill.pdf.
        if (pathish.Success)
        {
            return pathish.Groups[1].Value.Trim();
        }

        var afterDoc = Regex.Match(
            question,
            @"\b(?:document|file|pdf|contract|invoice|presentation)\s+[""']?(?<name>[^:""'\n?]{2,80}?)[""']?(?:\s*\?|\s*$)",
            RegexOptions.IgnoreCase);
        // As a last resort, a document word followed by a 2 to 80 character name running to a
        // question mark or the end is taken, so "show invoice march rent?" gives march rent. Names
        // starting with "with " are rejected.
        if (afterDoc.Success)
        {
            var name = afterDoc.Groups["name"].Value.Trim();
            if (!name.StartsWith("with ", StringComparison.OrdinalIgnoreCase))
            {
                return name;
            }
        }

        return null;
    }

    /// <summary>
    /// Blank input is false. Otherwise the method only looks for whole-word, case-insensitive
    /// content cues and never for a document reference, so "what is the weather" also returns true.
    /// </summary>
    public static bool LooksLikeDocumentContentQuestion(string? question)
    {
        if (string.IsNullOrWhiteSpace(question))
        {
            return false;
        }

        return Regex.IsMatch(
            question,
            @"\b(what\s+(does|do|is|are)|what'?s\s+in|what\s+contains|contain[s]?|summar(?:y|ise|ize)|about|say\s+about|tell\s+me\s+about|overview|describe)\b",
            RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Trims spaces and then double quotes, turns '/' into '\' so both path styles compare alike,
    /// and maps dashes to '-' before TextNormalize.FoldDiacritics; "/a/b–c.pdf" becomes
    /// "\a\b-c.pdf" before folding. Case is kept, because callers compare ignoring case.
    /// </summary>
    private static string NormalizeDocRef(string value)
    {
        return TextNormalize.FoldDiacritics(value.Trim().Trim('"')
            .Replace('/', '\\')
            .Replace('–', '-')
            .Replace('—', '-')
            .Replace('\u2014', '-')
            .Replace('\u2013', '-'));
    }

    /// <summary>
    /// Adds up the points: 10 for an exact title or path match; 6 when the file name is in the
    /// title, ends the path or equals the path's last segment; 3 when a stem of two or more
    /// characters is in the title; 2 for each stem word of three or more characters found in the
    /// title or path; and 2 when a needle of three or more characters is a substring. A needle and
    /// fileName of "lease.pdf" against the title "lease.pdf" scores 10+6+3+2+2=23.
    /// </summary>
    private static float ScoreDocMatch(MemoryItem item, string needle, string fileName)
    {
        var title = NormalizeDocRef(item.Title ?? "");
        var path = NormalizeDocRef(item.FilePath ?? "");
        needle = TextNormalize.FoldDiacritics(needle);
        var score = 0f;

        if (title.Equals(needle, StringComparison.OrdinalIgnoreCase) || path.Equals(needle, StringComparison.OrdinalIgnoreCase))
        {
            score += 10f;
        }

        if (!string.IsNullOrWhiteSpace(fileName))
        {
            var norm = NormalizeDocRef(fileName);
            if (title.Contains(norm, StringComparison.OrdinalIgnoreCase) ||
                path.EndsWith(norm, StringComparison.OrdinalIgnoreCase) ||
                Path.GetFileName(path).Equals(norm, StringComparison.OrdinalIgnoreCase))
            {
                score += 6f;
            }

            var stem = Path.GetFileNameWithoutExtension(norm);
            if (stem.Length >= 2 && title.Contains(stem, StringComparison.OrdinalIgnoreCase))
            {
                score += 3f;
            }

            foreach (var part in stem.Split(new[] { ' ', '-', '_' }, StringSplitOptions.RemoveEmptyEntries)
                         .Where(t => t.Length >= 3))
            {
                if (title.Contains(part, StringComparison.OrdinalIgnoreCase) ||
                    path.Contains(part, StringComparison.OrdinalIgnoreCase))
                {
                    score += 2f;
                }
            }
        }

        if (needle.Length >= 3 && (title.Contains(needle, StringComparison.OrdinalIgnoreCase) ||
                                   path.Contains(needle, StringComparison.OrdinalIgnoreCase)))
        {
            score += 2f;
        }

        return score;
    }

    /// <summary>
    /// Applies TextNormalize.ForSearch, keeps runs of three or more letters or digits that are not
    /// stop words, and falls back to the whole folded, trimmed query as one token when none remain,
    /// so callers always get at least one token. "show my CV" leaves no tokens and is searched
    /// whole.
    /// </summary>
    public static IReadOnlyList<string> Tokenize(string query)
    {
        var folded = TextNormalize.ForSearch(query);
        var parts = Regex.Matches(folded, @"[\p{L}\p{N}]{3,}")
            .Select(m => m.Value)
            .Where(t => !StopWords.Contains(t))
            .ToList();
        return parts.Count > 0 ? parts : new[] { folded.Trim() };
    }

    /// <summary>
    /// Compared ignoring case. Entries shorter than three characters never match, because Tokenize
    /// keeps only runs of three or more; "find my photos" leaves no tokens and falls back to the
    /// whole query.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "a", "an", "of", "to", "in", "on", "for", "and", "or", "my", "me", "what", "does", "show", "find", "search",
        "look", "please", "from", "with", "this", "that", "document", "documents", "file", "files", "photo", "photos",
        "image", "images", "picture", "pictures"
    };

    /// <summary>
    /// Checks in order: deleted items fail, FilesOnly needs a file path, and a non-blank Category
    /// must equal the item's category ignoring case. Scope is trimmed and lower-cased; any value
    /// other than the photo/image or document words applies no scope test.
    /// </summary>
    private static bool PassesFilter(MemoryItem item, MemorySearchOptions options)
    {
        if (ItemLifecycle.IsDeleted(item))
        {
            return false;
        }

        if (options.FilesOnly && string.IsNullOrWhiteSpace(item.FilePath))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(options.Category) &&
            !string.Equals(item.Category, options.Category, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var scope = options.Scope?.Trim().ToLowerInvariant();
        // Under the photo or image scope an item passes through either its "photo" category or an
        // image file, so a photo-category item without a file still qualifies.
        if (scope is "photo" or "photos" or "image" or "images" &&
            !string.Equals(item.Category, "photo", StringComparison.OrdinalIgnoreCase) &&
            !FileKinds.IsImage(item.FilePath))
        {
            return false;
        }

        // Under the document scope an item needs a file path that is not an image, so items with
        // no file never appear.
        if (scope is "document" or "documents" &&
            (string.IsNullOrWhiteSpace(item.FilePath) || FileKinds.IsImage(item.FilePath)))
        {
            return false;
        }

        return true;
    }
}
