namespace MemoryVault.Core.Models;

/// <summary>
/// <see cref="Structured"/> uses key-value <see cref="MemoryItem.Details"/>.
/// <see cref="Unstructured"/> uses free text in <see cref="MemoryItem.Content"/> (e.g. notes, PDF OCR).
/// </summary>
public enum MemoryItemType
{
    /// <summary>
    /// The numeric values are fixed.
    /// </summary>
    Structured = 0,
    Unstructured = 1,
    Note = 2
}
