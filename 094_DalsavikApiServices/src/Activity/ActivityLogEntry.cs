namespace Dalsavik.Api.Services.Activity;

/// <summary>
/// Level is one of "info", "warn" or "error", as set by ActivityLogger.
/// </summary>
public sealed record ActivityLogEntry(
    string Source,
    string Level,
    string Message,
    DateTimeOffset Timestamp,
    IReadOnlyDictionary<string, object>? Properties = null);
