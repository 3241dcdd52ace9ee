/*
 * Finds catalog templates for chat replies by searching ITemplateCatalog and ranking the hits
 * against the user's words. Every search path funnels into RankAsync. It queries the catalog,
 * retries with the raw message when a search returns nothing, and drops templates that are not
 * cloud-ready when isCloud is set. It then scores each entry by token overlap, plus bonuses when
 * the template's name or id appears in the message. RecommendForWorkflowAsync runs many such
 * searches and merges them by id with extra boosts, while ResolveByNameAsync picks one template by
 * name similarity.
 */
using System.Text.RegularExpressions;
using Dalsavik.Core.Templates;
using Dalsavik.MachineLearning.Chat.Models;

namespace Dalsavik.MachineLearning.Chat.Templates;

public sealed class TemplateRecommendationService
{
    private readonly ITemplateCatalog _catalog;

    /// <summary>
    /// Applied only when requireMinScore is true, which is the RecommendAsync path. For example,
    /// one matching token out of four reaches exactly 0.25.
    /// </summary>
    private const double MinRelevanceScore = 0.25;
    /// <summary>
    /// Final cutoff for merged workflow results, applied after all boosts.
    /// </summary>
    private const double MinWorkflowAugmentScore = 0.15;

    public TemplateRecommendationService(ITemplateCatalog catalog)
    {
        _catalog = catalog;
    }

    public async Task<IReadOnlyList<TemplateRecommendation>> RecommendAsync(
        string searchQuery,
        bool isCloud,
        int maxResults = 5,
        string? rankAgainstMessage = null,
        CancellationToken cancellationToken = default)
    {
        // If stripping filler words leaves nothing, as with "show templates", the trimmed original
        // query is searched instead.
        var search = ExtractSearchTerms(searchQuery);
        if (string.IsNullOrWhiteSpace(search))
            search = searchQuery.Trim();

        // Ranking defaults to the unstripped query, so the name and id bonuses in Score check the
        // full text.
        var rank = rankAgainstMessage ?? searchQuery;
        return await RankAsync(search, rank, isCloud, maxResults, requireMinScore: true, cancellationToken);
    }

    /// <summary>
    /// Multi-query RAG retrieval: expand message into several catalog searches and merge by template id.
    /// </summary>
    public async Task<IReadOnlyList<TemplateRecommendation>> RecommendForWorkflowAsync(
        string userMessage,
        bool isCloud,
        IntentLabel? intent = null,
        string? dialogContext = null,
        int maxResults = 5,
        CancellationToken cancellationToken = default)
    {
        // Capped at 10 here. Each per-query RankAsync call asks for three times this many.
        maxResults = Math.Clamp(maxResults, 1, 10);
        // A non-blank dialogContext replaces the message for ranking, tokens and connector hits.
        // Queries are still built from both texts.
        var searchText = string.IsNullOrWhiteSpace(dialogContext) ? userMessage : dialogContext;
        var queries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var q in TemplateCatalogSearch.BuildQueries(searchText, intent))
            queries.Add(q);
        foreach (var q in TemplateCatalogSearch.BuildQueries(userMessage, intent))
            queries.Add(q);

        // Keyed by template id. Hits counts how many queries returned that template.
        var merged = new Dictionary<int, (TemplateRecommendation Item, int Hits)>();
        var tokens = Tokenize(searchText);
        var connectorHits = TemplateCatalogSearch.ExtractConnectorKeywords(searchText)
            .Union(TemplateCatalogSearch.ExtractConnectorKeywords(userMessage), StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (var query in queries)
        {
            // Batches skip the minimum score. Filtering happens once, after merging and boosts.
            var batch = await RankAsync(query, searchText, isCloud, maxResults * 3, requireMinScore: false, cancellationToken);
            foreach (var item in batch)
            {
                if (merged.TryGetValue(item.Id, out var existing))
                {
                    // Each repeat hit keeps the higher score and adds 0.12. For example, 0.5 then
                    // 0.4 gives 0.62, and a third hit of 0.3 gives 0.74.
                    var mergedScore = Math.Max(item.Score, existing.Item.Score) + 0.12;
                    merged[item.Id] = (WithScore(existing.Item, mergedScore), existing.Hits + 1);
                }
                else
                {
                    merged[item.Id] = (item, 1);
                }
            }
        }

        return merged.Values
            .Select(v =>
            {
                var score = v.Item.Score;
                // Adds another 0.08 for each hit beyond the first, on top of the per-repeat 0.12.
                // Three hits add 0.16 here.
                if (v.Hits > 1)
                    score += 0.08 * (v.Hits - 1);
                score += ConnectorBoost(v.Item, connectorHits);
                score += TokenBoost(v.Item, tokens);
                // Clamped at 1.5. After that comes the 0.15 cutoff, then a sort by score and then
                // name, and then the take.
                return WithScore(v.Item, Math.Min(score, 1.5));
            })
            .Where(r => r.Score >= MinWorkflowAugmentScore)
            .OrderByDescending(r => r.Score)
            .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .Take(maxResults)
            .ToList();
    }

    /// <summary>
    /// With an empty search and message, Score gives every entry 0.5, so the order falls back to
    /// name alone.
    /// </summary>
    public async Task<IReadOnlyList<TemplateRecommendation>> BrowseAsync(
        bool isCloud,
        int maxResults = 5,
        CancellationToken cancellationToken = default)
    {
        return await RankAsync(string.Empty, string.Empty, isCloud, maxResults, requireMinScore: false, cancellationToken);
    }

    public async Task<TemplateRecommendation?> ResolveByIdAsync(
        int id,
        bool isCloud,
        CancellationToken cancellationToken = default)
    {
        // Returns null when the catalog has no entry for this id and cloud setting. Otherwise the
        // score is fixed at 1.0.
        var entry = await _catalog.GetByIdAsync(id, isCloud, cancellationToken);
        if (entry is null) return null;

        return new TemplateRecommendation
        {
            Id = entry.Id,
            Name = entry.Name,
            Description = entry.Description,
            Category = entry.Category,
            OnPremOnly = entry.OnPremOnly,
            CloudReady = entry.CloudReady,
            Score = 1.0
        };
    }

    /// <summary>Best-matching catalog template by name (cloud-filtered).</summary>
    public async Task<TemplateRecommendation?> ResolveByNameAsync(
        string name,
        bool isCloud,
        IReadOnlyList<int>? preferredIds = null,
        CancellationToken cancellationToken = default)
    {
        var query = name.Trim();
        if (query.Length == 0) return null;

        // Removes all trailing dots and ellipsis characters, so "Invoice OCR…" becomes "Invoice
        // OCR".
        if (query.EndsWith('…') || query.EndsWith("...", StringComparison.Ordinal))
            query = query.TrimEnd('…', '.').Trim();

        // Templates from the last suggestion are tried first. One wins with any nonzero
        // NameMatchScore, the smallest being 11. On a tie, the earlier id is kept.
        if (preferredIds is { Count: > 0 })
        {
            TemplateRecommendation? best = null;
            var bestScore = 0;
            foreach (var id in preferredIds)
            {
                var candidate = await ResolveByIdAsync(id, isCloud, cancellationToken);
                if (candidate is null) continue;
                var score = NameMatchScore(candidate.Name, query);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = candidate;
                }
            }
            if (best is not null && bestScore >= 2) return best;
        }

        // Falls back to a relevance-filtered catalog search. It prefers the best name match, using
        // relevance as the tiebreak. If no name matches, it takes the top-ranked result, or null
        // when nothing was found.
        var results = await RecommendAsync(query, isCloud, maxResults: 8, cancellationToken: cancellationToken);
        return results
            .Select(r => new { Template = r, NameScore = NameMatchScore(r.Name, query) })
            .Where(x => x.NameScore >= 2)
            .OrderByDescending(x => x.NameScore)
            .ThenByDescending(x => x.Template.Score)
            .Select(x => x.Template)
            .FirstOrDefault()
            ?? results.FirstOrDefault();
    }

    /// <summary>
    /// Grades name similarity: exact is 100, prefix 80, substring 60, and otherwise a token score.
    /// A query token matches when a name token equals it or starts with it. All tokens matching
    /// gives 40 plus the count, some gives 10 plus the count. For example, "alert slack" against
    /// "Slack Alerts Digest" is no substring, but "slack" equals a name token and "alert" prefixes
    /// "alerts", giving 42.
    /// </summary>
    private static int NameMatchScore(string templateName, string query)
    {
        if (string.Equals(templateName, query, StringComparison.OrdinalIgnoreCase))
            return 100;
        if (templateName.StartsWith(query, StringComparison.OrdinalIgnoreCase))
            return 80;
        if (templateName.Contains(query, StringComparison.OrdinalIgnoreCase))
            return 60;

        var queryTokens = TokenizeForSearch(query);
        // A query made only of stopwords or one-letter words scores 0.
        if (queryTokens.Count == 0) return 0;
        var nameTokens = TokenizeForSearch(templateName);
        var matched = queryTokens.Count(t => nameTokens.Any(n => n.Equals(t, StringComparison.OrdinalIgnoreCase) ||
                                                                n.StartsWith(t, StringComparison.OrdinalIgnoreCase)));
        if (matched == 0) return 0;
        return matched == queryTokens.Count ? 40 + matched : 10 + matched;
    }

    /// <summary>Strip Studio load prefixes so FTS queries match template names.</summary>
    internal static string ExtractSearchTerms(string message)
    {
        // Turns # and @ into spaces, so "#12" or "@name" are searched as plain words.
        var stripped = Regex.Replace(message, @"[#@]", " ");
        // Filler words, including "want" and "wants", are removed only as whole words, ignoring
        // case.
        stripped = Regex.Replace(
            stripped,
            @"\b(a|an|the|template|templates|workflow|workflows|premade|example|load|show|find|suggest|recommend|use|need|wants?|please|list|browse|search|available|library|similar|related|instead|custom|help|build|create|make)\b",
            " ",
            RegexOptions.IgnoreCase);
        stripped = Regex.Replace(stripped, @"\s+", " ").Trim();
        return stripped;
    }

    /// <summary>True when the user is asking to see the catalog, not a specific template.</summary>
    internal static bool IsBrowseWithoutTerms(string message, string extractedSearch)
    {
        // Any extracted search of three or more characters counts as a specific request.
        if (!string.IsNullOrWhiteSpace(extractedSearch) && extractedSearch.Length is >= 3)
            return false;

        // Matches phrases such as "show all templates", "list template" or "template library".
        return Regex.IsMatch(
            message,
            @"\b(show|list|browse|available|search)\s+(?:all\s+)?templates?\b|\btemplate\s+library\b",
            RegexOptions.IgnoreCase);
    }

    internal static IReadOnlyList<string> TokenizeForSearch(string text) => Tokenize(text);

    private async Task<IReadOnlyList<TemplateRecommendation>> RankAsync(
        string search,
        string rawMessage,
        bool isCloud,
        int maxResults,
        bool requireMinScore,
        CancellationToken cancellationToken)
    {
        // Results are capped at 20. The catalog is asked for four times the result count, clamped
        // to 20 to 80: 5 fetches 20, 15 fetches 60, and 30 is clamped to 20, which fetches 80.
        maxResults = Math.Clamp(maxResults, 1, 20);
        var fetchCount = Math.Clamp(maxResults * 4, 20, 80);

        var entries = await _catalog.SearchAsync(search.Trim(), isCloud, fetchCount, cancellationToken);
        // Retried with the raw message only when a non-empty search found nothing. An empty search
        // gets no retry.
        if (entries.Count == 0 && !string.IsNullOrWhiteSpace(search))
            entries = await _catalog.SearchAsync(rawMessage.Trim(), isCloud, fetchCount, cancellationToken);

        // In cloud mode, only entries that are cloud-ready and not on-prem-only are kept, whatever
        // the catalog returned.
        if (isCloud)
            entries = entries.Where(c => c.CloudReady && !c.OnPremOnly).ToList();

        var tokens = Tokenize(rawMessage);
        // Entries with equal scores are ordered by name, ignoring case.
        var ranked = entries
            .Select(c => new TemplateRecommendation
            {
                Id = c.Id,
                Name = c.Name,
                Description = c.Description,
                Category = c.Category,
                OnPremOnly = c.OnPremOnly,
                CloudReady = c.CloudReady,
                Score = Score(c, tokens, rawMessage)
            })
            .OrderByDescending(r => r.Score)
            .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase);

        IEnumerable<TemplateRecommendation> filtered = ranked;
        if (requireMinScore)
            filtered = filtered.Where(r => r.Score >= MinRelevanceScore);

        return filtered.Take(maxResults).ToList();
    }

    /// <summary>
    /// Tokenize drops these words. The list overlaps the filler words in ExtractSearchTerms but is
    /// not the same: "like" and "from" appear only here.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "an", "the", "i", "me", "my", "we", "you", "for", "to", "and", "or", "with",
        "workflow", "template", "templates", "premade", "example",
        "ready", "made", "built", "in", "show", "find", "suggest", "recommend", "load", "use",
        "need", "want", "like", "please", "can", "could", "would", "help", "build", "create", "make",
        "from", "it", "list", "browse", "search", "available", "library", "similar", "related", "has"
    };

    private static IReadOnlyList<string> Tokenize(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return Array.Empty<string>();
        // Lowercases the text and splits it on every run of characters other than a-z and 0-9, so
        // accented letters act as separators. It keeps unique tokens of two or more characters
        // that are not stopwords. For example, "Send CSV to Slack!" gives send, csv, slack.
        return Regex.Split(text.ToLowerInvariant(), "[^a-z0-9]+")
            .Where(t => t.Length >= 2 && !StopWords.Contains(t))
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// The base score is the fraction of tokens found as substrings in the name, description and
    /// category. Add 0.5 if the message contains the template name, and 1.0 if the id appears as a
    /// whole number, with or without #. For example, 2 of 3 tokens gives 0.67, or 1.67 when the id
    /// also appears.
    /// </summary>
    private static double Score(TemplateCatalogEntry entry, IReadOnlyList<string> tokens, string rawMessage)
    {
        var haystack = $"{entry.Name} {entry.Description} {entry.Category}".ToLowerInvariant();
        // With no tokens, an empty message scores 0.5. A message of only stopwords or short words
        // scores 0.1, which is below MinRelevanceScore.
        if (tokens.Count == 0)
            return string.IsNullOrWhiteSpace(rawMessage) ? 0.5 : 0.1;

        double matched = tokens.Count(t => haystack.Contains(t, StringComparison.Ordinal));
        double score = matched / tokens.Count;
        if (!string.IsNullOrWhiteSpace(rawMessage) &&
            rawMessage.Contains(entry.Name, StringComparison.OrdinalIgnoreCase))
            score += 0.5;
        if (!string.IsNullOrWhiteSpace(rawMessage) &&
            Regex.IsMatch(rawMessage, $@"\b#?{entry.Id}\b"))
            score += 1.0;

        return score;
    }

    /// <summary>
    /// Adds 0.15 for each connector keyword from the message found in the template's name,
    /// description or category.
    /// </summary>
    private static double ConnectorBoost(TemplateRecommendation item, IReadOnlyList<string> connectorHits)
    {
        if (connectorHits.Count == 0) return 0;
        var haystack = $"{item.Name} {item.Description} {item.Category}".ToLowerInvariant();
        return connectorHits.Count(k => haystack.Contains(k, StringComparison.Ordinal)) * 0.15;
    }

    /// <summary>
    /// Adds 0.05 for each token of four or more characters found in the name or description.
    /// Category is not searched here.
    /// </summary>
    private static double TokenBoost(TemplateRecommendation item, IReadOnlyList<string> tokens)
    {
        if (tokens.Count == 0) return 0;
        var haystack = (item.Name + " " + item.Description).ToLowerInvariant();
        return tokens.Count(t => t.Length >= 4 && haystack.Contains(t, StringComparison.Ordinal)) * 0.05;
    }

    /// <summary>
    /// Copies a recommendation with a new score, because its init-only properties cannot be changed
    /// after creation.
    /// </summary>
    private static TemplateRecommendation WithScore(TemplateRecommendation item, double score) => new()
    {
        Id = item.Id,
        Name = item.Name,
        Description = item.Description,
        Category = item.Category,
        OnPremOnly = item.OnPremOnly,
        CloudReady = item.CloudReady,
        Score = score
    };
}
