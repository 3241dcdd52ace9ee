using MemoryVault.Core.Configuration;

namespace MemoryVault.Core.Implementations;

/// <summary>
/// Which files the vault may ingest: paths under the allowed roots (no roots = any path) and no
/// larger than the configured byte limit.
/// </summary>
public sealed class IngestPathPolicy
{
    private readonly IReadOnlyList<string> _roots;
    private readonly long _maxBytes;

    private IngestPathPolicy(IReadOnlyList<string> roots, long maxBytes)
    {
        _roots = roots.Select(r => Path.TrimEndingDirectorySeparator(Path.GetFullPath(r))).ToList();
        _maxBytes = maxBytes;
    }

    public static IngestPathPolicy FromOptions(MemoryVaultRuntimeOptions options) =>
        new(options.AllowedIngestRoots, options.MaxIngestFileBytes);

    public bool IsPathAllowed(string path)
    {
        if (_roots.Count == 0) return true;
        var full = Path.GetFullPath(path);
        return _roots.Any(root =>
            full.Equals(root, StringComparison.Ordinal) ||
            full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal));
    }

    public bool TryValidateFile(string path, out string? error)
    {
        if (!IsPathAllowed(path))
        {
            error = $"'{path}' is outside the folders the vault may read.";
            return false;
        }
        if (!File.Exists(path))
        {
            error = $"'{path}' does not exist.";
            return false;
        }
        return TryValidateBytes(new FileInfo(path).Length, Path.GetFileName(path), out error);
    }

    public bool TryValidateBytes(long length, string fileName, out string? error)
    {
        if (_maxBytes > 0 && length > _maxBytes)
        {
            error = $"'{fileName}' is {length} bytes, over the {_maxBytes}-byte ingest limit.";
            return false;
        }
        error = null;
        return true;
    }
}
