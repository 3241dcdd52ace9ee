/*
 * Normalises DateTime values to UTC and formats them as round-trip ISO strings; the nullable
 * overloads pass null through.
 */
namespace Dalsavik.Cloud.Data;

/// <summary>Canonical UTC instants for persistence and wire formatting.</summary>
public static class CloudDateTime
{
    /// <summary>
    /// An Unspecified value is relabelled as UTC without shifting the clock, so 10:00 Unspecified
    /// stays 10:00 UTC; only Local values are converted.
    /// </summary>
    public static DateTime AsUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
    };

    public static DateTime? AsUtc(DateTime? value) => value.HasValue ? AsUtc(value.Value) : null;

    public static string ToUtcIso(DateTime value) => AsUtc(value).ToString("O");

    public static string? ToUtcIso(DateTime? value) => value.HasValue ? ToUtcIso(value.Value) : null;

    public static bool IsOlderThan(DateTime timestamp, TimeSpan threshold)
        => DateTime.UtcNow - AsUtc(timestamp) > threshold;
}
