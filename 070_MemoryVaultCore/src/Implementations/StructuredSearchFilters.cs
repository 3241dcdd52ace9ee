/*
 * Turns a free-text list request into a ParsedQuery with a category, optional amount bounds, a
 * recent-only flag and a result count, using fixed English and Romanian patterns. MatchesAmount
 * then tests one item against those bounds by reading its total through StructuredDocumentData's
 * parser and flattener. LooksLikeRecentOrStructuredList runs Parse and reports whether the message
 * asks for a recent or amount-bounded list.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using MemoryVault.Core.Models;

namespace MemoryVault.Core.Implementations;

/// <summary>
/// Parses structured list queries with deterministic rules and applies
/// field‑level filters like minTotal for invoice list mode.
/// </summary>
public static class StructuredSearchFilters
{
    /// <summary>
    /// ResidualText holds the whole trimmed message, and TopN is the number of results wanted.
    /// </summary>
    public sealed record ParsedQuery(
        string? Category,
        decimal? MinTotal,
        decimal? MaxTotal,
        bool RecentOnly,
        int TopN,
        string ResidualText);

    /// <summary>
    /// Matches a "greater" word or "&gt;" followed by a number whose decimal part may use "." or
    /// ",". The number is captured in the "n" group.
    /// </summary>
    private static readonly Regex AmountOver = new(
        @"(?:\b(?:over|above|peste|mai\s+mare\s+(?:de|dec[aâ]t)|greater\s+than)|>)\s*(?<n>\d+(?:[.,]\d+)?)\s*(?<c>lei|ron|eur|usd|€|\$)?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex AmountUnder = new(
        @"(?:\b(?:under|below|sub|mai\s+mic\s+(?:de|dec[aâ]t)|less\s+than)|<)\s*(?<n>\d+(?:[.,]\d+)?)\s*(?<c>lei|ron|eur|usd|€|\$)?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex RecentCue = new(
        @"\b(last|latest|most\s+recent|recent|ultimele?|ultimul|ultima|recent[ae]|show\s+me\s+(the\s+)?last|arat[aă][- ]mi\s+(ultima|ultimul|ultimele))\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// An empty message gives no category, no bounds, not recent, and the default count.
    /// </summary>
    public static ParsedQuery Parse(string? message, int defaultTopN = 10)
    {
        if (string.IsNullOrWhiteSpace(message))
            return new ParsedQuery(null, null, null, false, defaultTopN, "");

        var raw = message.Trim();

        string? category = null;
        // The category tests run in order and the first hit wins, so "invoice for passport fee"
        // becomes "invoice".
        if (Regex.IsMatch(raw, @"\b(invoice|factur|receipt|chitan)\w*\b", RegexOptions.IgnoreCase))
            category = "invoice";
        else if (Regex.IsMatch(raw, @"\b(passport|pa[sș]aport)\w*\b", RegexOptions.IgnoreCase))
            category = "passport";
        else if (Regex.IsMatch(raw, @"\b(buletin|identity|id\s*card|cnp)\b", RegexOptions.IgnoreCase))
            category = "identity";
        else if (Regex.IsMatch(raw, @"\b(contract|lease|chirie)\w*\b", RegexOptions.IgnoreCase))
            category = "contract";
        else if (Regex.IsMatch(raw, @"\b(photo|photos|imagine|imagini|poze)\b", RegexOptions.IgnoreCase))
            category = "photo";
        else if (Regex.IsMatch(raw, @"\b(voice\s*note|not[aă]\s*vocal|audio)\b", RegexOptions.IgnoreCase))
            category = "voiceNote";

        decimal? min = null;
        decimal? max = null;

        // Only the first over-match and the first under-match are used. For "invoices over 250,5
        // lei", n is "250,5", which gives a minimum of 250.5.
        var overMatch = AmountOver.Match(raw);
        if (overMatch.Success && TryParseAmount(overMatch.Groups["n"].Value, out var minVal))
            min = minVal;

        var underMatch = AmountUnder.Match(raw);
        if (underMatch.Success && TryParseAmount(underMatch.Groups["n"].Value, out var maxVal))
            max = maxVal;

        var recentOnly = RecentCue.IsMatch(raw);
        // A recent cue alone means just the newest item: "latest invoice" gives topN 1.
        var topN = recentOnly ? 1 : defaultTopN;

        // An explicit count overrides that: "last 5 invoices" gives 5, and "last 80" is clamped to
        // 50.
        if (Regex.IsMatch(raw, @"\b(ultimele|last)\s+(?<n>\d+)\b", RegexOptions.IgnoreCase))
        {
            var m = Regex.Match(raw, @"\b(?:ultimele|last)\s+(?<n>\d+)\b", RegexOptions.IgnoreCase);
            if (m.Success && int.TryParse(m.Groups["n"].Value, out var nn))
            {
                topN = Math.Clamp(nn, 1, 50);
                recentOnly = true;
            }
        }

        return new ParsedQuery(category, min, max, recentOnly, topN, raw);
    }

    public static bool MatchesAmount(MemoryItem item, decimal? minTotal, decimal? maxTotal)
    {
        // With no bounds every item passes without its metadata being read.
        if (!minTotal.HasValue && !maxTotal.HasValue) return true;
        var fields = StructuredDocumentData.MergeNestedFields(StructuredDocumentData.ReadFields(item));
        // When any bound is set, an item without a readable total is excluded. Both bounds are
        // inclusive, so a total of 100 passes minTotal 100.
        if (!TryGetTotal(fields, out var total)) return false;
        if (minTotal.HasValue && total < minTotal.Value) return false;
        if (maxTotal.HasValue && total > maxTotal.Value) return false;
        return true;
    }

    public static bool LooksLikeRecentOrStructuredList(string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) return false;
        var p = Parse(message);
        return p.RecentOnly || p.MinTotal.HasValue || p.MaxTotal.HasValue ||
               (p.Category is not null && RecentCue.IsMatch(message));
    }

    private static bool TryParseAmount(string raw, out decimal value)
    {
        // A comma is treated as the decimal point before the invariant-culture parse.
        raw = raw.Replace(',', '.');
        return decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }

    private static bool TryGetTotal(IReadOnlyDictionary<string, object> fields, out decimal total)
    {
        total = 0;
        // The keys are tried in order, and a key whose value cannot be read falls through to the
        // next. Stored text is stripped to digits, ".", "," and "-", so "120,50 lei" becomes
        // "120,50" and then 120.50.
        foreach (var key in new[] { "total", "cost", "amount" })
        {
            if (!fields.TryGetValue(key, out var v) || v is null) continue;
            if (v is decimal dec) { total = dec; return true; }
            if (v is double dbl) { total = (decimal)dbl; return true; }
            if (TryParseAmount(Regex.Replace(v.ToString() ?? "", @"[^\d.,\-]", ""), out total)) return true;
        }
        return false;
    }

}
