/*
 * Wraps System.DirectoryServices.Protocols for the connector. Each public operation creates a
 * fresh LdapConnection through CreateConnection, sets a timeout and Basic auth, binds, sends one
 * request (or a paged series), and disposes the connection on return. Results are copied into
 * plain records (LdapEntryDto, LdapSearchResult, the result records) so callers never hold
 * directory objects. All work runs synchronously and the returned Task is already completed; the
 * CancellationToken parameters are not consulted. Failures other than the specific cases caught
 * here propagate as exceptions to the caller.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Net;
using System.Threading.Tasks;

namespace Dalsavik.Connectors.Ldap;

/// <summary>
/// Port defaults to 389 and is used as given even when UseSsl is true, so an LDAPS setup must set
/// the port itself.
/// </summary>
public sealed record LdapConnectionOptions
{
    public required string Host { get; init; }
    public int Port { get; init; } = 389;
    public required string BindDn { get; init; }
    public required string BindPassword { get; init; }
    public bool UseSsl { get; init; }
    public string BaseDn { get; init; } = string.Empty;
}

/// <summary>
/// Attribute names are looked up ignoring case; every value is a string, with binary values
/// Base64-encoded by ParseEntry.
/// </summary>
public sealed record LdapEntryDto
{
    public required string DistinguishedName { get; init; }
    public Dictionary<string, IReadOnlyList<string>> Attributes { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed record LdapSearchResult
{
    public IReadOnlyList<LdapEntryDto> Entries { get; init; } = Array.Empty<LdapEntryDto>();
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

internal static class LdapClient
{
    /// <summary>
    /// Success is simply the bind completing within 10 seconds; a rejected bind or unreachable host
    /// throws from Bind.
    /// </summary>
    public static Task TestConnectionAsync(LdapConnectionOptions options, System.Threading.CancellationToken ct)
    {
        using var connection = CreateConnection(options);
        connection.Timeout = TimeSpan.FromSeconds(10);
        connection.AuthType = AuthType.Basic;
        connection.Bind(new NetworkCredential(options.BindDn, options.BindPassword));
        return Task.CompletedTask;
    }

    public static Task<LdapAuthenticateResult> AuthenticateAsync(
        LdapConnectionOptions options, string userDn, string password, System.Threading.CancellationToken ct)
    {
        // An empty password would make the bind an unauthenticated one that succeeds.
        if (string.IsNullOrEmpty(password))
            return Task.FromResult(new LdapAuthenticateResult { Authenticated = false, Error = "Password is required." });
        using var connection = CreateConnection(options);
        connection.Timeout = TimeSpan.FromSeconds(10);
        connection.AuthType = AuthType.Basic;
        try
        {
            // This binds as the user being checked, not the service account, so no service
            // credentials are used for authentication.
            connection.Bind(new NetworkCredential(userDn, password));
            return Task.FromResult(new LdapAuthenticateResult { Authenticated = true });
        }
        catch (LdapException ex) when (ex.ErrorCode == 49)
        {
            // Result code 49 is the server rejecting the credentials; any other LdapException is
            // not caught and reaches the caller.
            return Task.FromResult(new LdapAuthenticateResult { Authenticated = false, Error = "Invalid credentials." });
        }
    }

    public static Task<LdapEntryDto?> GetEntryAsync(
        LdapConnectionOptions options, string distinguishedName, string[]? attributes, System.Threading.CancellationToken ct)
    {
        using var connection = CreateConnection(options);
        connection.Timeout = TimeSpan.FromSeconds(30);
        connection.AuthType = AuthType.Basic;
        connection.Bind(new NetworkCredential(options.BindDn, options.BindPassword));

        // Base scope with a match-all filter reads exactly the named entry. No attribute list, or
        // an empty one, asks for all user attributes via "*".
        var req = new SearchRequest(distinguishedName, "(objectClass=*)", SearchScope.Base,
            attributes is { Length: > 0 } ? attributes : new[] { "*" });

        SearchResponse resp;
        try
        {
            resp = (SearchResponse)connection.SendRequest(req);
        }
        catch (DirectoryOperationException ex) when (ex.Response?.ResultCode == ResultCode.NoSuchObject)
        {
            // Only a NoSuchObject result is treated as "not found"; other directory errors still
            // throw.
            return Task.FromResult<LdapEntryDto?>(null);
        }
        // The first returned entry is the answer; with Base scope there is at most one.
        foreach (SearchResultEntry entry in resp.Entries)
            return Task.FromResult<LdapEntryDto?>(ParseEntry(entry));

        return Task.FromResult<LdapEntryDto?>(null);
    }

    public static Task<LdapSearchResult> SearchAsync(
        LdapConnectionOptions options, string baseDn, string filter,
        string[]? attributes, int maxResults, System.Threading.CancellationToken ct)
    {
        using var connection = CreateConnection(options);
        connection.Timeout = TimeSpan.FromSeconds(30);
        connection.AuthType = AuthType.Basic;
        connection.Bind(new NetworkCredential(options.BindDn, options.BindPassword));

        // Null or empty attribute lists become "*", the same rule GetEntryAsync applies.
        var attrs = attributes is { Length: > 0 } ? attributes : new[] { "*" };
        var results = new List<LdapEntryDto>();
        int total = 0;
        var cookieBytes = Array.Empty<byte>();

        do
        {
            var req = new SearchRequest(baseDn, filter, SearchScope.Subtree, attrs);
            // The page size is capped at 500. For maxResults 50 one page of 50 ends the loop; for
            // 1200 the pages hold 500, 500, then 200 taken from a third page.
            var pageCtrl = new PageResultRequestControl(Math.Min(maxResults, 500));
            pageCtrl.Cookie = cookieBytes;
            req.Controls.Add(pageCtrl);

            var resp = (SearchResponse)connection.SendRequest(req);
            foreach (SearchResultEntry entry in resp.Entries)
            {
                results.Add(ParseEntry(entry));
                total++;
                // The break stops reading the current page once the limit is hit, and the while
                // condition then prevents requesting another page.
                if (results.Count >= maxResults) break;
            }

            // The server's paging cookie drives the loop; an absent response control or empty
            // cookie means no further pages.
            var pageResp = System.Linq.Enumerable.FirstOrDefault(resp.Controls, c => c is PageResultResponseControl) as PageResultResponseControl;
            cookieBytes = pageResp?.Cookie ?? Array.Empty<byte>();
        }
        while (results.Count < maxResults && cookieBytes.Length > 0);

        // total is incremented alongside each added entry, so TotalFound always equals the number
        // of returned entries, not a server-side count.
        return Task.FromResult(new LdapSearchResult { Entries = results, TotalFound = total });
    }

    public static Task<LdapModifyResult> ModifyAsync(
        LdapConnectionOptions options, string distinguishedName,
        DirectoryAttributeModification[] modifications, System.Threading.CancellationToken ct)
    {
        using var connection = CreateConnection(options);
        connection.Timeout = TimeSpan.FromSeconds(30);
        connection.AuthType = AuthType.Basic;
        connection.Bind(new NetworkCredential(options.BindDn, options.BindPassword));

        var req = new ModifyRequest(distinguishedName, modifications);
        connection.SendRequest(req);
        // SendRequest throws on a failed modify, so Success = true is only reached when the server
        // accepted it.
        return Task.FromResult(new LdapModifyResult { Success = true, DistinguishedName = distinguishedName });
    }

    public static Task<LdapModifyResult> AddAsync(
        LdapConnectionOptions options, string distinguishedName, string objectClass,
        Dictionary<string, string[]> attributes, System.Threading.CancellationToken ct)
    {
        using var connection = CreateConnection(options);
        connection.Timeout = TimeSpan.FromSeconds(30);
        connection.AuthType = AuthType.Basic;
        connection.Bind(new NetworkCredential(options.BindDn, options.BindPassword));

        var modAttrs = new List<DirectoryAttributeModification>();
        // The objectClass value goes in as the first attribute of the add. With an empty
        // attributes dictionary the entry is created with objectClass alone.
        var objectClassMod = new DirectoryAttributeModification { Name = "objectClass", Operation = DirectoryAttributeOperation.Add };
        objectClassMod.Add(objectClass);
        modAttrs.Add(objectClassMod);

        foreach (var kv in attributes)
        {
            var mod = new DirectoryAttributeModification { Name = kv.Key, Operation = DirectoryAttributeOperation.Add };
            // Every value in the array becomes one value of that attribute, so a multi-valued
            // attribute is passed as a longer array.
            mod.AddRange(kv.Value);
            modAttrs.Add(mod);
        }

        var req = new AddRequest(distinguishedName, modAttrs.ToArray());
        connection.SendRequest(req);
        return Task.FromResult(new LdapModifyResult { Success = true, DistinguishedName = distinguishedName });
    }

    public static Task<LdapModifyResult> DeleteAsync(
        LdapConnectionOptions options, string distinguishedName, System.Threading.CancellationToken ct)
    {
        using var connection = CreateConnection(options);
        connection.Timeout = TimeSpan.FromSeconds(30);
        connection.AuthType = AuthType.Basic;
        connection.Bind(new NetworkCredential(options.BindDn, options.BindPassword));

        var req = new DeleteRequest(distinguishedName);
        connection.SendRequest(req);
        // As with modify, a failing delete throws rather than returning Success = false.
        return Task.FromResult(new LdapModifyResult { Success = true, DistinguishedName = distinguishedName });
    }

    private static LdapConnection CreateConnection(LdapConnectionOptions options)
    {
        var scheme = options.UseSsl ? "ldaps" : "ldap";
        // The scheme alone selects LDAPS; Host and Port go into the URI unchanged.
        var connection = new LdapConnection($"{scheme}://{options.Host}:{options.Port}");
        connection.SessionOptions.ProtocolVersion = 3;
        // Protocol version 3 is set explicitly, and referrals are not followed, so results come
        // only from the server contacted.
        connection.SessionOptions.ReferralChasing = ReferralChasingOptions.None;
        return connection;
    }

    private static LdapEntryDto ParseEntry(SearchResultEntry entry)
    {
        var attrs = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (string name in entry.Attributes.AttributeNames)
        {
            var values = entry.Attributes[name];
            var list = new List<string>();
            for (int i = 0; i < values.Count; i++)
                list.Add(values[i] is byte[] bytes ? Convert.ToBase64String(bytes) : values[i]?.ToString() ?? string.Empty);
            attrs[name] = list.ToArray();
        }
        return new LdapEntryDto { DistinguishedName = entry.DistinguishedName, Attributes = attrs };
    }
}
