/*
 * Keeps stored file contents on local disk under a configured root, in one folder per user, with
 * each file named by its item id plus the original extension in lower case. SaveAsync builds the
 * path from sanitised segments. SaveAsync, OpenReadAsync and DeleteAsync all pass the path through
 * EnsureUnderRoot, which refuses any path that resolves outside the root. The constructor creates
 * the root folder.
 */
using MemoryVault.Core.Abstractions;

namespace MemoryVault.Core.Implementations;

public sealed class DiskFileStorage : IFileStorage
{
    private readonly string _filesRoot;
    private readonly string _filesRootFull;
    private readonly IMemoryVaultLogger _logger;

    public DiskFileStorage(IMemoryVaultConfig config, IMemoryVaultLogger logger)
    {
        _filesRoot = config.FilesRoot;
        // The absolute root is resolved once, so every later prefix check compares against the
        // same fully qualified form.
        _filesRootFull = Path.GetFullPath(_filesRoot);
        _logger = logger;
        Directory.CreateDirectory(_filesRootFull);
    }

    public async Task<string> SaveAsync(
        string userId,
        string itemId,
        string originalFileName,
        Stream content,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        ArgumentException.ThrowIfNullOrWhiteSpace(itemId);
        var ext = Path.GetExtension(originalFileName);
        // A file name without an extension is stored as ".bin", so "scan" becomes "<item>.bin".
        if (string.IsNullOrWhiteSpace(ext)) ext = ".bin";
        var userDir = Path.Combine(_filesRootFull, SanitizeSegment(userId));
        Directory.CreateDirectory(userDir);
        // FileMode.Create below overwrites an earlier save of the same item and extension; saving
        // the same item with another extension creates a second file.
        var fullPath = Path.Combine(userDir, SanitizeSegment(itemId) + ext.ToLowerInvariant());
        EnsureUnderRoot(fullPath);
        await using var output = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.None, 65536, useAsync: true);
        await content.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
        _logger.Debug($"Stored file at {fullPath}");
        return fullPath;
    }

    public Task<Stream> OpenReadAsync(string filePath, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        EnsureUnderRoot(filePath);
        // The stream is opened synchronously and returned in an already completed task, and the
        // caller must dispose it.
        Stream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, useAsync: true);
        return Task.FromResult(stream);
    }

    public Task DeleteAsync(string filePath, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        EnsureUnderRoot(filePath);
        // Deleting a file that is already gone is not an error.
        if (File.Exists(filePath))
            File.Delete(filePath);
        return Task.CompletedTask;
    }

    private void EnsureUnderRoot(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        var full = Path.GetFullPath(filePath);
        // The trailing separator stops a sibling such as "C:\vault2\x" from passing as being under
        // "C:\vault"; comparisons ignore case.
        var root = _filesRootFull.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                   + Path.DirectorySeparatorChar;
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(full, _filesRootFull, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Refusing path outside files root: {filePath}");
        }
    }

    private static string SanitizeSegment(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        var v = value.Trim();
        // Separators, colons and dot-only names are rejected outright rather than replaced, so a
        // user or item id can never step into another directory.
        if (v == "." || v == ".." || v.Contains('/', StringComparison.Ordinal)
            || v.Contains('\\', StringComparison.Ordinal) || v.Contains(':'))
        {
            throw new ArgumentException($"Invalid path segment '{value}'.");
        }
        var invalid = Path.GetInvalidFileNameChars();
        // Other characters the platform forbids in file names become '_', and leading and trailing
        // dots and spaces are cut: on Windows "a*b." becomes "a_b".
        var cleaned = new string(v.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim('.', ' ');
        if (string.IsNullOrWhiteSpace(cleaned) || cleaned == "." || cleaned == "..")
            throw new ArgumentException($"Invalid path segment '{value}'.");
        return cleaned;
    }
}
