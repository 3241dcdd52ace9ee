/*
 * One directory entry: its distinguished name, its multi-valued attributes keyed
 * case-insensitively, and an optional enabled flag.
 */
using System;
using System.Collections.Generic;

namespace Dalsavik.Connectors.ActiveDirectory;

public sealed record ActiveDirectoryEntryDto
{
    public required string DistinguishedName { get; init; }

    public Dictionary<string, IReadOnlyList<string>> Attributes { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);

    public bool? Enabled { get; init; }
}
