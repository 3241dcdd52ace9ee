// The connector's records, as LdapClient.2.cs holds them (that file is left out of the build).
using System;
using System.Collections.Generic;

namespace Dalsavik.Connectors.Ldap;

public sealed record LdapConnectionOptions
{
    public required string Host { get; init; }
    /// <summary>
    /// 389 is the default even when UseSsl is set, so an SSL connection needs its port set
    /// explicitly.
    /// </summary>
    public int Port { get; init; } = 389;
    public required string BindDn { get; init; }
    public required string BindPassword { get; init; }
    public bool UseSsl { get; init; }
    public string BaseDn { get; init; } = string.Empty;
}

public sealed record LdapEntryDto
{
    public required string DistinguishedName { get; init; }
    /// <summary>
    /// Attribute names are looked up case-insensitively, so "CN" and "cn" hit the same key.
    /// </summary>
    public Dictionary<string, IReadOnlyList<string>> Attributes { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed record LdapSearchResult
{
    public IReadOnlyList<LdapEntryDto> Entries { get; init; } = Array.Empty<LdapEntryDto>();
    /// <summary>
    /// Counts entries actually collected, capped at maxResults, not the number the server could
    /// match.
    /// </summary>
    public int TotalFound { get; init; }
}

public sealed record LdapAuthenticateResult
{
    public bool Authenticated { get; init; }
    public string? Error { get; init; }
}

public sealed record LdapModifyResult
{
    public bool Success { get; init; }
    public string? DistinguishedName { get; init; }
    public string? Error { get; init; }
}
