/*
 * Entries returned by a directory search, with a total-found count kept as a separate value.
 */
using System.Collections.Generic;

namespace Dalsavik.Connectors.ActiveDirectory;

public sealed record ActiveDirectorySearchResult
{
    public IReadOnlyList<ActiveDirectoryEntryDto> Entries { get; init; } = [];

    public int TotalFound { get; init; }
}
