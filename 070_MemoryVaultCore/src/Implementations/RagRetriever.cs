/*
 * Answers a user's question by trying fixed strategies in order: a reminder phrasing is stored as
 * a new item and confirmed at once, and a spend or "related to" question is answered from stored
 * metadata and relations without the model. Any other question loads chunks of a document it
 * names, or falls back to semantic search. The model is asked only when those hits carry some
 * text; otherwise a fixed message is returned. Each path returns the answer together with the hits
 * and distinct source items behind it.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using MemoryVault.Core.Abstractions;
using MemoryVault.Core.Configuration;
using MemoryVault.Core.Models;

namespace MemoryVault.Core.Implementations;

/// <summary>RAG strict: retrieve → llm solo su chunk → cite.</summary>
public sealed class RagRetriever : IRetriever
{
    private readonly IMemoryStore _store;
    private readonly IModelProvider _model;
    private readonly IRelationStore _relations;
    private readonly IMemoryVaultLogger _logger;
    private readonly MemoryIngestService _ingest;
    private readonly MemorySearchService _search;
    private readonly MemoryVaultRuntimeOptions _options;

    public RagRetriever(
        IMemoryStore store,
        IModelProvider model,
        IRelationStore relations,
        IMemoryVaultLogger logger,
        MemoryIngestService ingest,
        MemorySearchService search,
        MemoryVaultRuntimeOptions options)
    {
        _store = store;
        _model = model;
        _relations = relations;
        _logger = logger;
        _ingest = ingest;
        _search = search;
        _options = options;
    }

    public async Task<RetrievalResult> RetrieveAsync(string userId, string workspaceId, string question, CancellationToken cancellationToken = default)
    {
        MemoryScope.EnsureScope(userId, workspaceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(question);

        // The reminder check runs before every other parse, so a reminder phrasing that also
        // contains "cost" is stored rather than aggregated; this path returns early with no
        // AggregationSummary.
        if (ReminderIntent.TryParse(question, _options.TimeZone, out var reminder))
        {
            var created = await _ingest.IngestTextAsync(
                userId,
                workspaceId,
                reminder.Title,
                reminder.OriginalText,
                "reminder",
                ReminderIntent.ToMetadataJson(reminder.DueUtc),
                MemoryItemType.Structured,
                cancellationToken).ConfigureAwait(false);

            // The UTC due time is shown in the configured time zone; the "g" format uses the
            // current culture's short date and time pattern.
            var local = TimeZoneInfo.ConvertTime(reminder.DueUtc, _options.TimeZone).ToString("g");
            var answer = $"OK — I'll remind you: \"{created.Title}\" on {local}.";
            _logger.Info($"Created reminder {created.Id} due {reminder.DueUtc:O}");
            return new RetrievalResult
            {
                Answer = answer,
                Sources = new[] { created },
                Hits = new[] { new RetrievalHit { Item = created, Score = 1f, Reason = "reminder" } }
            };
        }

        var hits = new List<RetrievalHit>();
        string? aggregation = null;

        // Spend parsing is tried before relation parsing, so a question matching both patterns is
        // treated as a spend query.
        if (TryParseSpendQuery(question, out var entity, out var year))
        {
            (aggregation, hits) = await AggregateSpendAsync(userId, workspaceId, entity, year, cancellationToken).ConfigureAwait(false);
        }
        else if (TryParseRelatedQuery(question, out var relatedEntity))
        {
            var items = await LoadRelatedAsync(userId, workspaceId, relatedEntity, cancellationToken).ConfigureAwait(false);
            // A summary is set even when nothing is linked, so the structured path is taken and
            // semantic search is skipped.
            aggregation = items.Count == 0
                ? $"No stored items are linked to '{relatedEntity}'."
                : $"Found {items.Count} item(s) related to '{relatedEntity}'.";
            hits.AddRange(items.Select(item => new RetrievalHit { Item = item, Score = 1f, Reason = "relation" }));
        }

        // A non-null aggregation marks the structured path; both structured branches always
        // produce one, so a parsed spend or related query never reaches document or semantic
        // search, even with zero hits.
        var usedStructuredPath = aggregation is not null;
        if (!usedStructuredPath)
        {
            // Document-focused hits replace semantic search rather than adding to it; semantic
            // search (top 8) runs only when no named document yields chunks.
            var documentHits = await TryLoadDocumentFocusedHitsAsync(userId, workspaceId, question, cancellationToken).ConfigureAwait(false);
            if (documentHits.Count > 0)
                hits.AddRange(documentHits);
            else
            {
                var semanticHits = await _search.SearchAsync(
                    userId,
                    workspaceId,
                    question,
                    new MemorySearchOptions { TopN = 8 },
                    cancellationToken).ConfigureAwait(false);
                hits.AddRange(semanticHits);
            }
        }

        string answerText;
        IReadOnlyList<MemoryItem> sources;

        if (usedStructuredPath)
        {
            // With no hits FormatCitations returns an empty string, leaving the summary plus a
            // newline that the final Trim removes.
            answerText = aggregation + Environment.NewLine + FormatCitations(hits);
            sources = hits.Select(h => h.Item).DistinctBy(i => i.Id).ToList();
        }
        else if (hits.Count == 0)
        {
            answerText = "I don't have that in stored documents or photos. Store the file first, then ask again.";
            sources = Array.Empty<MemoryItem>();
        }
        else if (hits.All(h => string.IsNullOrWhiteSpace(h.Snippet) && string.IsNullOrWhiteSpace(h.Item.ExtractedText)))
        {
            answerText = "I found the file, but there is little searchable text (OCR/PDF extract empty). Try reindex on that item, then ask again.";
            sources = hits.Select(h => h.Item).DistinctBy(i => i.Id).ToList();
        }
        else
        {
            // When the question names a document, it is rewritten around that name before the
            // prompt is built from the hits.
            var userPrompt = RagPrompt.BuildUserPrompt(RewriteContentQuestion(question), hits);
            answerText = await _model.GenerateAsync(
                "You are Memory Vault. Answer the user's question using the memory excerpts below. "
                + "Summarize or quote the actual content. Do NOT say that a document was merely found "
                + "or list memory numbers without content. If excerpts are thin, say what little is present. "
                + "Cite the document title once at the end."
                + LanguageSupport.ReplyInstruction(_options.ReplyLanguage, question),
                userPrompt,
                cancellationToken).ConfigureAwait(false);

            sources = hits.Select(h => h.Item).DistinctBy(i => i.Id).ToList();
        }

        _logger.Debug($"Retrieve '{question}' → {hits.Count} hit(s)");
        return new RetrievalResult
        {
            Answer = answerText.Trim(),
            Sources = sources,
            Hits = hits,
            AggregationSummary = aggregation
        };
    }

    /// <summary>
    /// "What is in hack-it?" should load that document's chunks, not item ordinals.
    /// Falls back to empty when no catalog match.
    /// </summary>
    private async Task<IReadOnlyList<RetrievalHit>> TryLoadDocumentFocusedHitsAsync(
        string userId,
        string workspaceId,
        string question,
        CancellationToken cancellationToken)
    {
        // A null reference means the question names no document, so the caller falls back to
        // semantic search.
        var docRef = MemorySearchService.ExtractDocumentRef(question);
        if (docRef is null)
            return Array.Empty<RetrievalHit>();

        var matches = await _search.FindByDocumentRefAsync(userId, workspaceId, docRef, topN: 3, cancellationToken)
            .ConfigureAwait(false);
        if (matches.Count == 0)
            return Array.Empty<RetrievalHit>();

        var hits = new List<RetrievalHit>();
        // Only the best two of up to three catalog matches are expanded, at up to 8 chunks each,
        // giving at most 16 hits.
        foreach (var candidate in matches.Take(2))
        {
            var chunkHits = await _search.LoadDocumentChunksAsync(
                userId,
                workspaceId,
                candidate,
                topN: 8,
                cancellationToken).ConfigureAwait(false);
            hits.AddRange(chunkHits);
        }

        return hits;
    }

    private static string RewriteContentQuestion(string question)
    {
        var docRef = MemorySearchService.ExtractDocumentRef(question);
        if (docRef is null)
            return question;

        // Phrasings such as "what contains", "what's in" or "whats in", and "what does ...
        // contain" turn into a request to summarize the document's topics and key points.
        if (Regex.IsMatch(question, @"\bwhat\s+contains\b", RegexOptions.IgnoreCase)
            || Regex.IsMatch(question, @"\bwhat'?s\s+in\b", RegexOptions.IgnoreCase)
            || Regex.IsMatch(question, @"\bwhat\s+does\b.*\bcontain", RegexOptions.IgnoreCase))
        {
            return $"What does the document \"{docRef}\" contain? Summarize its main topics and key points from the excerpts.";
        }

        if (Regex.IsMatch(question, @"\bsummar", RegexOptions.IgnoreCase))
            return $"Summarize the document \"{docRef}\" based on the excerpts.";

        // Any other question that names a document is kept as is, prefixed with the document name
        // so the model knows which excerpts it concerns.
        return $"About the document \"{docRef}\": {question}";
    }

    private async Task<(string Summary, List<RetrievalHit> Hits)> AggregateSpendAsync(
        string userId,
        string workspaceId,
        string entity,
        int? year,
        CancellationToken cancellationToken)
    {
        var relations = await _relations.GetForEntityAsync(userId, workspaceId, entity, cancellationToken).ConfigureAwait(false);
        // Items linked to the entity through relations count as matches even if their text never
        // mentions it.
        var relatedIds = relations.Select(r => r.FromItemId).ToHashSet(StringComparer.Ordinal);

        // Only the first 500 non-deleted items returned by the store are considered; costs on
        // items beyond that are not summed.
        var all = await _store.QueryAsync(userId, workspaceId, new MemoryQuery { TopN = 500, Deleted = DeletedItemsFilter.Exclude }, cancellationToken).ConfigureAwait(false);
        decimal total = 0;
        string? currency = null;
        var hits = new List<RetrievalHit>();

        foreach (var item in all)
        {
            if (ItemLifecycle.IsDeleted(item)) continue;
            if (!IsAboutEntity(item, entity, relatedIds)) continue;
            if (!TryGetCost(item, out var cost, out var curr)) continue;
            if (year.HasValue && !MatchesYear(item, year.Value)) continue;

            total += cost;
            // The reported currency comes from the first matching item that states one; later
            // items' currencies are not checked.
            currency ??= curr;
            hits.Add(new RetrievalHit { Item = item, Score = 1f, Reason = "structured" });
        }

        var period = year is null ? "all time" : year.Value.ToString(CultureInfo.InvariantCulture);
        // Example: two items costing 12.5 and 7.5 in 2023 give "You spent 20.00 EUR on car (2023),
        // across 2 item(s)." when neither item states a currency.
        var summary = hits.Count == 0
            ? $"I found no costs stored for '{entity}' ({period})."
            : $"You spent {total.ToString("0.00", CultureInfo.InvariantCulture)} {currency ?? "EUR"} on {entity} ({period}), across {hits.Count} item(s).";

        return (summary, hits);
    }

    private async Task<List<MemoryItem>> LoadRelatedAsync(string userId, string workspaceId, string entity, CancellationToken cancellationToken)
    {
        var relations = await _relations.GetForEntityAsync(userId, workspaceId, entity, cancellationToken).ConfigureAwait(false);
        var items = new List<MemoryItem>();
        foreach (var relation in relations)
        {
            // Items are fetched one per relation; ids that no longer resolve, or resolve to
            // deleted items, are skipped.
            var item = await _store.GetByIdAsync(userId, workspaceId, relation.FromItemId, cancellationToken).ConfigureAwait(false);
            if (item is not null && !ItemLifecycle.IsDeleted(item)) items.Add(item);
        }

        if (items.Count == 0)
        {
            // Keyword search (at most 20 items) is used only when no relation resolves to a live
            // item.
            var fallback = await _store.SearchByKeywordAsync(userId, workspaceId, entity, 20, cancellationToken).ConfigureAwait(false);
            items.AddRange(fallback.Where(i => !ItemLifecycle.IsDeleted(i)));
        }

        // Duplicates are removed by Id, keeping the first, because several relations can point to
        // the same item.
        return items.Where(i => !ItemLifecycle.IsDeleted(i)).GroupBy(i => i.Id).Select(g => g.First()).ToList();
    }

    /// <summary>
    /// An item matches if a relation links it or if the entity appears, ignoring case, in its
    /// title, extracted text or raw metadata JSON string.
    /// </summary>
    private static bool IsAboutEntity(MemoryItem item, string entity, HashSet<string> relatedIds) =>
        relatedIds.Contains(item.Id)
        || ContainsIgnoreCase(item.Title, entity)
        || ContainsIgnoreCase(item.ExtractedText, entity)
        || ContainsIgnoreCase(item.Metadata, entity);

    private static bool TryGetCost(MemoryItem item, out decimal cost, out string? currency)
    {
        cost = 0;
        currency = null;
        // Items without metadata cannot carry a cost and are excluded from spend totals.
        if (string.IsNullOrWhiteSpace(item.Metadata)) return false;
        try
        {
            using var doc = JsonDocument.Parse(item.Metadata);
            if (!doc.RootElement.TryGetProperty("cost", out var costEl)) return false;
            // A string cost is parsed with the invariant culture and without thousands separators,
            // so "12.50" gives 12.5 while "1,200" throws FormatException and the item is skipped.
            cost = costEl.ValueKind == JsonValueKind.Number
                ? costEl.GetDecimal()
                : decimal.Parse(costEl.GetString() ?? "0", NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture);
            // Currency is optional; an item with a cost but no string currency still counts toward
            // the total.
            if (doc.RootElement.TryGetProperty("currency", out var currEl) && currEl.ValueKind == JsonValueKind.String)
                currency = currEl.GetString();
            return true;
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// The year comes from a string "date" in the metadata when it parses, using the current
    /// culture; otherwise the item's creation year is used.
    /// </summary>
    private static bool MatchesYear(MemoryItem item, int year)
    {
        if (!string.IsNullOrWhiteSpace(item.Metadata))
        {
            try
            {
                using var doc = JsonDocument.Parse(item.Metadata);
                // The year is compared as parsed, in the offset written in the date string, not
                // converted to UTC.
                if (doc.RootElement.TryGetProperty("date", out var dateEl)
                    && dateEl.ValueKind == JsonValueKind.String
                    && DateTimeOffset.TryParse(dateEl.GetString(), out var dt))
                    return dt.Year == year;
            }
            catch (JsonException)
            {
                // ignore
            }
        }

        return item.CreatedAt.Year == year;
    }

    /// <summary>
    /// A spend keyword alone is not enough: without "on" or "for" before an entity, parsing fails
    /// and the question falls through to the other paths.
    /// </summary>
    private static bool TryParseSpendQuery(string question, out string entity, out int? year)
    {
        entity = string.Empty;
        year = null;
        if (!Regex.IsMatch(question, @"\b(how much|spend|spent|cost|costs)\b", RegexOptions.IgnoreCase))
            return false;

        // "last year" means the previous UTC calendar year; otherwise the first standalone 20xx
        // number in the question is used.
        if (Regex.IsMatch(question, @"last year", RegexOptions.IgnoreCase))
            year = DateTimeOffset.UtcNow.Year - 1;
        else
        {
            var yearMatch = Regex.Match(question, @"\b(20\d{2})\b");
            if (yearMatch.Success) year = int.Parse(yearMatch.Value, CultureInfo.InvariantCulture);
        }

        var match = Regex.Match(question,
            @"\b(?:on|for)\s+(?:my\s+)?(?<entity>[A-Za-z0-9][A-Za-z0-9\- ]+?)(?:\s+last year|\s+in\s+20\d{2}|\s*\?|$)",
            RegexOptions.IgnoreCase);
        if (!match.Success) return false;

        entity = match.Groups["entity"].Value.Trim();
        return entity.Length > 0;
    }

    private static bool TryParseRelatedQuery(string question, out string entity)
    {
        entity = string.Empty;
        // The pattern is anchored at the end, so "everything related to my car?" yields "car",
        // while any text after the entity makes the match fail.
        var match = Regex.Match(question,
            @"\b(?:everything|all|items?)\s+related to\s+(?:my\s+)?(?<entity>[A-Za-z0-9][A-Za-z0-9\- ]+?)\s*\??$",
            RegexOptions.IgnoreCase);
        if (!match.Success) return false;
        entity = match.Groups["entity"].Value.Trim();
        return entity.Length > 0;
    }

    private static string FormatCitations(IReadOnlyList<RetrievalHit> hits)
    {
        if (hits.Count == 0) return string.Empty;
        var sb = new StringBuilder();
        sb.AppendLine("Sources:");
        foreach (var hit in hits)
            sb.AppendLine($"- {hit.Item.Title} ({hit.Item.Id}) [{hit.Reason}]");
        return sb.ToString();
    }

    /// <summary>
    /// A null or empty haystack never matches.
    /// </summary>
    private static bool ContainsIgnoreCase(string? haystack, string needle) =>
        !string.IsNullOrEmpty(haystack) && haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);
}
