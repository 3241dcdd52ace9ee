using System.Collections.Concurrent;

namespace MemoryVault.Core.Implementations;

/// <summary>
/// Short-lived, single-process stash for a destructive action awaiting confirmation, so
/// bringing the numbered CANDIDATE list back doesn't also require the user to re-type the exact
/// document/note title. Keyed by (userId, workspaceId); entries expire.
///
/// The stashed action is resumed by item id once the user picks from the list (an exact id
/// needs no phrase matching, so it can't misfire).
///
/// Single-process; a restart forgets pending actions — the user just issues the command again.
/// </summary>
internal static class PendingVaultActions
{
    // Composite key keeps userId and workspaceId segregated without collision risk.
    // ConcurrentDictionary: Set/TryGet/Clear can be hit from concurrent request handlers.
    private static readonly ConcurrentDictionary<string, Entry> Map =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Entries live ten minutes from their most recent Set; nothing extends the deadline on read.
    /// </summary>
    private static readonly TimeSpan Ttl = TimeSpan.FromMinutes(10);

    internal enum Kind { DeleteDocument, HardDeleteNote, UpdateNotePick, DeleteNotePick, ContinueIngest, RefreshDuplicateMetadata }
    // Action: what to do once the pick resolves. Title: the caption shown in list headers —
    // the target doc/note title for DeleteDocument/HardDeleteNote, the note body for UpdateNotePick.
    //
    // OriginalMessage: the original user-typed message carried through a hand-off.
    // ContinueSkip: how many candidate files have already been scanned without a match, so a
    // continued scan skips those and goes deeper (zero for every other action).
    // RemainingPaths: the candidate files not yet visited this scan, so a continue can resume
    // where the last one stopped; null means no remaining set was captured.
    // HitScanCap: the last scan hit its cap with files still remaining.
    internal sealed record Entry(Kind Action, string ItemId, string Title, bool Permanent,
        IReadOnlyList<string> RelatedNoteIds, IReadOnlyList<string> CandidateNoteIds,
        string NoteBody, DateTimeOffset ExpiresUtc,
        string? OriginalMessage = null, int ContinueSkip = 0,
        IReadOnlyList<string>? RemainingPaths = null, bool HitScanCap = false,
        string? PendingCategory = null);

    /// <summary>
    /// Always restamps ExpiresUtc, so whatever expiry the caller passed is ignored. A second Set
    /// for the same user and workspace replaces the earlier pending action.
    /// </summary>
    public static void Set(string userId, string workspaceId, Entry entry)
    { Map[Key(userId, workspaceId)] = entry with { ExpiresUtc = DateTimeOffset.UtcNow.Add(Ttl) }; }

    public static Entry? TryGet(string userId, string workspaceId)
    {
        var key = Key(userId, workspaceId);
        if (!Map.TryGetValue(key, out var e)) return null;
        // Expired entries are removed only lazily, when read here; an entry that is never read
        // again stays in memory.
        if (e.ExpiresUtc < DateTimeOffset.UtcNow) { Map.TryRemove(key, out _); return null; }
        return e;
    }

    /// <summary>
    /// A no-op when nothing is pending.
    /// </summary>
    public static void Clear(string userId, string workspaceId) => Map.TryRemove(Key(userId, workspaceId), out _);

    /// <summary>
    /// The NUL separator keeps ("ab","c") and ("a","bc") on distinct keys, as long as neither id
    /// contains NUL. The map compares keys case-insensitively, so ids differing only by case share
    /// one entry.
    /// </summary>
    private static string Key(string userId, string workspaceId)
        => userId + "\0" + workspaceId;
}
