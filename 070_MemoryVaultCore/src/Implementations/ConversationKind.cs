namespace MemoryVault.Core.Implementations;

/// <summary>
/// The kinds of request a chat turn can resolve to.
/// </summary>
public enum ConversationKind
{
    Store,
    Ask,
    Remind,
    Help,
    Preview,
    Summarize,
    Annotate,
    Extract,
    UpdateNote,
    DeleteNote,
    /// <summary>
    /// Removes a stored document (and file on disk) — explicit user intent only, never at startup.
    /// </summary>
    DeleteDocument,
    Download,
    List,
    ListTrash,
    Restore,
    Rename,
    /// <summary>
    /// Confirm and Cancel answer a pending request.
    /// </summary>
    Confirm,
    Cancel,
    NotePick,
    CorrectField,
    Recent
}
