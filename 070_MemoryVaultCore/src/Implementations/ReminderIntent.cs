/*
 * Turns a free-text utterance into a reminder. A multilingual cue regex decides whether the text
 * is a reminder at all. ParseDue works out a UTC due time from day words, relative offsets, "now",
 * clock times or an explicit date, and TryParse strips the cue and time words to leave a title.
 * All calendar reasoning happens in a caller-supplied time zone, and DateAt turns a civil date
 * plus clock time into UTC. ToMetadataJson serializes a due time alongside a pending status.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MemoryVault.Core.Implementations;

public sealed record ReminderRequest(string Title, DateTimeOffset DueUtc, string OriginalText);

public static class ReminderIntent
{
    /// <summary>
    /// The trailing lookbehind lets the Chinese cue end where no word boundary exists, such as
    /// directly before more Chinese text.
    /// </summary>
    private static readonly Regex Cue = new(
    @"\b(remind me(?:\s+to)?|remember to|rappelle[- ]moi|erinnere mich|recuérdame|aminte[sș]te-?mi(?:\s+s[aă])?|adu-?mi aminte(?:\s+s[aă])?|ricordami(?:\s+di)?|lembra[- ]me(?:\s+de)?|przypomnij(?:\s+mi)?|herinner mij|напомни(?:\s+мне)?|нагадай(?:\s+мені)?|hatırlat|ذكرني|提醒我)(?:\b|(?<=提醒我))",
    RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Interprets day words and clock times in the machine's local time zone.
    /// </summary>
    public static bool TryParse(string? utterance, out ReminderRequest? request)
        => TryParse(utterance, TimeZoneInfo.Local, out request);

    public static bool TryParse(string? utterance, TimeZoneInfo timeZone, out ReminderRequest? request)
    {
        request = null;
        // Null, blank or cue-less text returns false and leaves request null.
        if (string.IsNullOrWhiteSpace(utterance) || !Cue.IsMatch(utterance))
            return false;

        // The due time is computed from the full utterance, before any words are stripped for the
        // title.
        var due = ParseDue(utterance, timeZone);
        // Only the first cue occurrence is removed.
        var title = Cue.Replace(utterance, string.Empty, 1);
        title = Regex.Replace(
            title,
            @"\b(tomorrow|m[aâ]ine|poim[aâ]ine|next week|s[aă]pt[aă]m[aâ]na viitoare|morgen|demain|mañana|domani|amanhã|jutro|morgen|завтра|завтра|yarın|now|right now|acum|in \d+\s*(hours?|ore|minutes?|mins?|minute)|în \d+\s*(ore|minute)|at \d{1,2}(:\d{2})?|la \d{1,2}(:\d{2})?)\b",
            string.Empty,
            RegexOptions.IgnoreCase);
        title = title.Trim().Trim(':', '-', ',', '.', '!', '?');
        // When stripping leaves nothing, as in "remind me tomorrow", the title falls back to the
        // whole trimmed utterance.
        if (title.Length == 0) title = utterance.Trim();

        request = new ReminderRequest(title, due, utterance.Trim());
        return true;
    }

    /// <summary>
    /// The "O" format writes an ISO 8601 round-trip timestamp including its offset.
    /// </summary>
    public static string ToMetadataJson(DateTimeOffset dueUtc)
        => JsonSerializer.Serialize(new { dueDate = dueUtc.ToString("O"), status = "pending" });

    private static DateTimeOffset ParseDue(string text, TimeZoneInfo timeZone)
    {
        var local = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, timeZone);
        // Without an "at"/"la" clock time, day-based results land at 09:00 local.
        var time = ParseClock(text) ?? new TimeSpan(9, 0, 0);
        if (Regex.IsMatch(text, @"\bpoim[aâ]ine\b", RegexOptions.IgnoreCase))
            return DateAt(local.Date.AddDays(2), time, timeZone);
        // For example, "tomorrow at 3pm" gives the next local date at 15:00, converted to UTC.
        if (Regex.IsMatch(text, @"\b(tomorrow|m[aâ]ine|mañana|demain|morgen|domani|amanhã|jutro|завтра|yarın)\b", RegexOptions.IgnoreCase))
            return DateAt(local.Date.AddDays(1), time, timeZone);
        if (Regex.IsMatch(text, @"\b(next week|s[aă]pt[aă]m[aâ]na viitoare|la semaine prochaine|nächste woche)\b", RegexOptions.IgnoreCase))
            return DateAt(local.Date.AddDays(7), time, timeZone);

        // Relative offsets are added to the current local moment, so any clock time is ignored;
        // minutes are checked before hours.
        var minutes = Regex.Match(text, @"\b(?:in|în)\s+(\d+)\s*(?:minutes?|mins?|minute)\b", RegexOptions.IgnoreCase);
        if (minutes.Success && int.TryParse(minutes.Groups[1].Value, out var m)) return local.AddMinutes(m).ToUniversalTime();
        var hours = Regex.Match(text, @"\b(?:in|în)\s+(\d+)\s*(?:hours?|ore)\b", RegexOptions.IgnoreCase);
        if (hours.Success && int.TryParse(hours.Groups[1].Value, out var h)) return local.AddHours(h).ToUniversalTime();
        if (Regex.IsMatch(text, @"\b(now|right now|acum)\b", RegexOptions.IgnoreCase)) return local.ToUniversalTime();

        var dateMatch = Regex.Match(text, @"\d{1,4}[-/.]\d{1,2}[-/.]\d{1,4}(?:[T ]\d{1,2}:\d{2}(?::\d{2}(?:\.\d+)?)?)?(?:\s*(?:Z|[+-]\d{2}:?\d{2}))?", RegexOptions.IgnoreCase);
        // Without a date-shaped substring, the whole utterance is offered to the parsers.
        var dateText = dateMatch.Success ? dateMatch.Value : text;
        if (DateTimeOffset.TryParse(dateText, CultureInfo.InvariantCulture, DateTimeStyles.None, out var explicitDate) ||
            DateTimeOffset.TryParse(dateText, CultureInfo.CurrentCulture, DateTimeStyles.None, out explicitDate))
        {
            // A zero offset with no "Z" or numeric offset in the text is read as wall time in the
            // target zone; otherwise the instant is converted into that zone.
            var converted = explicitDate.Offset == TimeSpan.Zero && !dateText.Contains('Z', StringComparison.OrdinalIgnoreCase) &&
                            !Regex.IsMatch(dateText, @"[+-]\d{2}:?\d{2}\s*$")
                ? new DateTimeOffset(DateTime.SpecifyKind(explicitDate.DateTime, DateTimeKind.Unspecified), timeZone.GetUtcOffset(DateTime.SpecifyKind(explicitDate.DateTime, DateTimeKind.Unspecified)))
                : TimeZoneInfo.ConvertTime(explicitDate, timeZone);
            // A date without a time of day takes the parsed clock time, or 09:00 if none.
            if (dateMatch.Success && !dateText.Contains(':')) converted = DateAt(explicitDate.Date, time, timeZone);
            // Only future moments are accepted; past or unparsable dates fall through to tomorrow
            // at the clock time.
            if (converted > local) return converted.ToUniversalTime();
        }
        return DateAt(local.Date.AddDays(1), time, timeZone);
    }

    private static TimeSpan? ParseClock(string text)
    {
        // Matches "at" or "la", an hour, optional minutes and an optional am/pm marker.
        var match = Regex.Match(
            text,
            @"\b(?:at|la)\s+(\d{1,2})(?::(\d{2}))?(?:\s*([ap])\.?m\b\.?|\b)",
            RegexOptions.IgnoreCase);
        if (!match.Success) return null;
        var hours = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        var minutes = match.Groups[2].Success ? int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) : 0;
        if (match.Groups[3].Success)
        {
            var pm = match.Groups[3].Value.Equals("p", StringComparison.OrdinalIgnoreCase);
            // 12am maps to 0 and 12pm stays 12; otherwise pm adds 12, so "at 7pm" becomes 19:00.
            if (hours == 12) hours = pm ? 12 : 0;
            else if (pm) hours += 12;
        }
        // Out-of-range values such as "at 25" yield null, so callers use 09:00.
        if (hours is < 0 or > 23 || minutes is < 0 or > 59) return null;
        return new TimeSpan(hours, minutes, 0);
    }

    private static DateTimeOffset DateAt(DateTime date, TimeSpan time, TimeZoneInfo timeZone)
    {
        // Unspecified kind makes GetUtcOffset treat the value as the zone's wall time, so the
        // offset for that date, including daylight saving, is used.
        var civil = DateTime.SpecifyKind(date.Date.Add(time), DateTimeKind.Unspecified);
        var offset = timeZone.GetUtcOffset(civil);
        return new DateTimeOffset(civil, offset).ToUniversalTime();
    }
}
