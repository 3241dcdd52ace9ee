namespace CanBusBridge.Core.Logging;

/// <summary>
/// Represents a structured log entry emitted by the core library.
/// </summary>
/// <param name="Timestamp">Log timestamp.</param>
/// <param name="Level">Log severity level.</param>
/// <param name="Category">Logical operation category.</param>
/// <param name="Message">Human-readable message.</param>
/// <param name="State">Optional structured state.</param>
public sealed record CanBusLogEntry(
    DateTimeOffset Timestamp,
    CanBusLogLevel Level,
    string Category,
    string Message,
    IReadOnlyDictionary<string, object>? State = null);
