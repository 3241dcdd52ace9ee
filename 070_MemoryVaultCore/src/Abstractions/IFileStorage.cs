namespace MemoryVault.Core.Abstractions;

/// <summary>
/// Stores raw files on disk (or object storage later). Paths are stored on <see cref="MemoryItem.FilePath"/>.
/// </summary>
public interface IFileStorage
{
    /// <summary>
    /// Returns the stored path, which callers keep on MemoryItem.FilePath.
    /// </summary>
    Task<string> SaveAsync(
        string userId,
        string itemId,
        string originalFileName,
        Stream content,
        CancellationToken cancellationToken = default);

    Task<Stream> OpenReadAsync(string filePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the path returned by SaveAsync.
    /// </summary>
    Task DeleteAsync(string filePath, CancellationToken cancellationToken = default);
}
