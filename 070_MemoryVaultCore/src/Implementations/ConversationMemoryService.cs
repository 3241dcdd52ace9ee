/*
 * Defines the input and output shapes of one conversation turn: a request carrying the user's
 * message and optional file data, and a result that reports the detected intent, the answer and
 * the outcome flags of whatever the turn did.
 */
namespace MemoryVault.Core.Implementations;

using System.Text.Json;
using MemoryVault.Core.Abstractions;
using MemoryVault.Core.Models;

/// <summary>
/// Input for one turn; Message defaults to an empty string and FilePaths to an empty array, so only
/// FileBytes, FileName and CategoryHint can be null.
/// </summary>
public sealed class ConversationRequest
{
    public string Message { get; init; } = string.Empty;
    public byte[]? FileBytes { get; init; }
    public string? FileName { get; init; }
    public IReadOnlyList<string> FilePaths { get; init; } = Array.Empty<string>();
    public string? CategoryHint { get; init; }
}

/// <summary>
/// Intent, Message and Answer are required, so every object initializer must set them; list
/// properties default to empty arrays so readers need no null checks, and DecisionSource and
/// Subject fall back to "heuristic" and "Memory Vault" when not set.
/// </summary>
public sealed class ConversationTurnResult
{
    public required string Intent { get; init; }
    public required string Message { get; init; }
    public IReadOnlyList<string> SourceTitles { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> SourceIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> FilePaths { get; init; } = Array.Empty<string>();
    public string DecisionSource { get; init; } = "heuristic";
    public string Subject { get; init; } = "Memory Vault";
    public bool Stored { get; init; }
    public bool Asked { get; init; }
    public bool IsReminder { get; init; }
    public string? ReminderDueAt { get; init; }
    public string? ItemId { get; init; }
    public string? Title { get; init; }
    public string? Category { get; init; }
    public string? FilePath { get; init; }
    public string? FileKind { get; init; }
    public bool Duplicated { get; init; }
    public required string Answer { get; init; }
    public bool HasHits { get; init; }
    public int HitCount { get; init; }
    public IReadOnlyList<string> RelatedNoteIds { get; init; } = Array.Empty<string>();
    public string? PreviewText { get; init; }
    public bool IsPreview { get; init; }
    public bool IsSummary { get; init; }
    public IReadOnlyDictionary<string, object?>? StructuredData { get; init; }
    public string? ExtractedJson { get; init; }
    public bool Updated { get; init; }
    public bool Deleted { get; init; }
    public bool Downloaded { get; init; }
    public string? DestinationPath { get; init; }
    public bool RequiresApproval { get; init; }
    public string? ProposedAction { get; init; }
    public bool Permanent { get; init; }
    public bool HasValidationWarnings { get; init; }
    public bool OfferMetadataRefresh { get; init; }
}
