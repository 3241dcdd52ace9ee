using MemoryVault.Core.Models;

namespace MemoryVault.Core.Implementations;

/// <summary>Result of a preview or summary request on a stored document.</summary>
public sealed class DocumentInteractionResult
{
    public required MemoryItem Item { get; init; }
    /// <summary>
    /// Holds whether the result came from a preview or a summary request.
    /// </summary>
    public required string Mode { get; init; }
    public required string Message { get; init; }
    /// <summary>
    /// Empty unless text could be produced; check HasText before relying on it.
    /// </summary>
    public string PreviewText { get; init; } = string.Empty;
    public IReadOnlyList<string> Excerpts { get; init; } = Array.Empty<string>();
    public bool HasText { get; init; }

    /// <summary>False when the reference could not be resolved to a user document (see <see cref="Message"/>).</summary>
    public bool Found { get; init; } = true;
}
