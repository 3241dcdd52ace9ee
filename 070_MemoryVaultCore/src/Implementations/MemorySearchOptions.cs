/*
 * Init-only search filters: an optional scope and category, a files-only flag, and TopN defaulting
 * to 8.
 */
namespace MemoryVault.Core.Implementations;

public sealed class MemorySearchOptions
{
    public string? Scope { get; init; }

    public string? Category { get; init; }

    public bool FilesOnly { get; init; }

    public int TopN { get; init; } = 8;
}
