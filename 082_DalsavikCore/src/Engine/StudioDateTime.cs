namespace Dalsavik.Core.Engine;

/// <summary>
/// Glue for handling DateTime values that may arrive without explicit Kind information
/// (Kind == Unspecified).
///
/// Values read from a database or deserialised from JSON can carry Kind = Unspecified,
/// which makes age calculations against DateTime.UtcNow easy to get wrong.
///
/// AsUtc() normalises any DateTime so subsequent arithmetic is safe. Server-side comparisons
/// should always go through these helpers rather than a raw DateTime check.
/// </summary>
public static class StudioDateTime
{
    /// <summary>
    /// Coerces a DateTime so its Kind is Utc, regardless of what came in. Local gets
    /// converted to UTC; Unspecified is assumed to already represent UTC and is relabelled.
    /// </summary>
    public static DateTime AsUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
    };

    /// <summary>
    /// True when the gap between <paramref name="timestamp"/> and now exceeds
    /// <paramref name="threshold"/>. Kind-agnostic — coerces before comparison.
    /// </summary>
    public static bool IsOlderThan(DateTime timestamp, TimeSpan threshold)
        => DateTime.UtcNow - AsUtc(timestamp) > threshold;

    /// <summary>
    /// Formats a DateTime value as an unambiguous UTC ISO-8601 string (always with Z).
    /// Used wherever a value crosses the network — JSON serialisation of DateTime can emit
    /// values without a tz suffix that the recipient then misparses.
    /// </summary>
    public static string ToUtcIso(DateTime value) => AsUtc(value).ToString("O");
}
