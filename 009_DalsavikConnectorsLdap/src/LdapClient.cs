/*
 * Wraps System.DirectoryServices.Protocols in task-returning operations on an LDAP directory:
 * connection test, subtree search, single-entry read, credential check, add, modify, rename or
 * move, group membership changes and lock toggling. Each public method runs its blocking work
 * through Task.Run and opens its own connection, which is disposed when the work ends, so calls
 * share no state. Except for AuthenticateAsync, each binds with the configured BindDn and
 * BindPassword before sending its one request. Read results pass through MapEntry, which turns
 * every attribute value into a string. Write methods report Success only after SendRequest
 * returns, and server errors surface as exceptions from the task.
 */
using System.DirectoryServices.Protocols;
using System.Net;

namespace Dalsavik.Connectors.Ldap;

internal static class LdapClient
{
    /// <summary>
    /// Completes when the bind and a read of BaseDn both succeed, and faults otherwise. The token
    /// passed to Task.Run only stops work that has not started yet, so a running bind or request is
    /// not interrupted.
    /// </summary>
    public static Task TestConnectionAsync(LdapConnectionOptions options, CancellationToken cancellationToken) => Task.Run(() =>
    {
        using var connection = CreateBoundConnection(options);
        // A base-scope search with objectClass=* reads only the BaseDn entry itself, so a missing
        // or unreadable BaseDn fails the test even when the bind worked.
        var request = new SearchRequest(options.BaseDn, "(objectClass=*)", SearchScope.Base);
        connection.SendRequest(request);
    }, cancellationToken);

    public static Task<LdapSearchResult> SearchAsync(LdapConnectionOptions options, string searchBase, string ldapFilter, string[] attributes, int maxResults, CancellationToken cancellationToken) => Task.Run(() =>
    {
        using var connection = CreateBoundConnection(options);
        // The server limit is clamped to 1 through 500: maxResults 2000 asks for 500, and
        // maxResults 0 asks for 1.
        var request = new SearchRequest(searchBase, ldapFilter, SearchScope.Subtree, attributes)
        {
            SizeLimit = Math.Clamp(maxResults, 1, 500)
        };
        SearchResponse response;
        try
        {
            response = (SearchResponse)connection.SendRequest(request);
        }
        // Past the size limit the server ends the search with sizeLimitExceeded; the entries it
        // sent up to the limit come with that error and are the result.
        catch (DirectoryOperationException ex) when (ex.Response is SearchResponse { ResultCode: ResultCode.SizeLimitExceeded } partial)
        {
            response = partial;
        }
        var entries = new List<LdapEntryDto>();
        foreach (SearchResultEntry entry in response.Entries)
        {
            entries.Add(MapEntry(entry));
            // The cap is checked after each add, so at least one entry is kept whenever the server
            // sends any, even with maxResults 0.
            if (entries.Count >= maxResults)
            {
                break;
            }
        }

        // TotalFound is the number of entries returned after the caps, not the number of entries
        // the server matched.
        return new LdapSearchResult
        {
            Entries = entries,
            TotalFound = entries.Count
        };
    }, cancellationToken);

    public static Task<LdapEntryDto?> GetEntryAsync(LdapConnectionOptions options, string distinguishedName, string[] attributes, CancellationToken cancellationToken) => Task.Run(() =>
    {
        using var connection = CreateBoundConnection(options);
        // A base-scope search on the DN itself returns at most that one entry.
        var request = new SearchRequest(distinguishedName, "(objectClass=*)", SearchScope.Base, attributes);
        SearchResponse response;
        try
        {
            response = (SearchResponse)connection.SendRequest(request);
        }
        catch (DirectoryOperationException ex) when (ex.Response?.ResultCode == ResultCode.NoSuchObject)
        {
            return null;
        }
        // Returns null when the entry does not exist or the response holds no entries. Other
        // errors from the server are left to propagate.
        if (response.Entries.Count == 0)
        {
            return null;
        }

        return MapEntry(response.Entries[0]);
    }, cancellationToken);

    /// <summary>
    /// Every failure, including a rejected bind or a connection error, becomes Authenticated false
    /// carrying the exception message, so this task does not fault for those errors.
    /// </summary>
    public static Task<LdapAuthenticateResult> AuthenticateAsync(LdapConnectionOptions options, string userDn, string password, CancellationToken cancellationToken) => Task.Run(() =>
    {
        try
        {
            // An empty password would make the bind an unauthenticated one that succeeds.
            if (string.IsNullOrEmpty(password))
                return new LdapAuthenticateResult { Authenticated = false, Error = "Password is required." };
            // Uses an unbound connection, so the user's own credentials are the only bind made.
            using var connection = CreateConnection(options);
            connection.Credential = new NetworkCredential(userDn, password);
            connection.Bind();
            return new LdapAuthenticateResult { Authenticated = true };
        }
        catch (Exception ex)
        {
            return new LdapAuthenticateResult
            {
                Authenticated = false,
                Error = ex.Message
            };
        }
    }, cancellationToken);

    public static Task<LdapModifyResult> AddEntryAsync(
        LdapConnectionOptions options,
        string distinguishedName,
        string[] objectClasses,
        IReadOnlyDictionary<string, string[]> attributes,
        CancellationToken cancellationToken) => Task.Run(() =>
        {
            using var connection = CreateBoundConnection(options);
            var request = new AddRequest(distinguishedName, Array.Empty<DirectoryAttribute>());
            // objectClass values come only from objectClasses. Any objectClass key in attributes
            // is skipped whatever its case, so the attribute is not sent twice.
            request.Attributes.Add(new DirectoryAttribute("objectClass", objectClasses));
            foreach (var kvp in attributes)
            {
                if (kvp.Key.Equals("objectClass", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // An attribute whose value array is empty is still added to the request with no
                // values.
                var directoryAttribute = new DirectoryAttribute(kvp.Key);
                foreach (var value in kvp.Value)
                {
                    directoryAttribute.Add(value);
                }

                request.Attributes.Add(directoryAttribute);
            }

            connection.SendRequest(request);
            return new LdapModifyResult { Success = true, DistinguishedName = distinguishedName };
        }, cancellationToken);

    public static Task<LdapModifyResult> UpdateEntryAsync(
        LdapConnectionOptions options,
        string distinguishedName,
        IReadOnlyDictionary<string, string[]> attributes,
        CancellationToken cancellationToken) => Task.Run(() =>
        {
            using var connection = CreateBoundConnection(options);
            // Every key becomes a Replace of all its values, and attributes not in the dictionary
            // are left untouched. Under LDAP, a Replace with no values removes the attribute.
            var request = new ModifyRequest(distinguishedName, Array.Empty<DirectoryAttributeModification>());
            foreach (var kvp in attributes)
            {
                var modification = new DirectoryAttributeModification
                {
                    Name = kvp.Key,
                    Operation = DirectoryAttributeOperation.Replace
                };
                foreach (var value in kvp.Value)
                {
                    modification.Add(value);
                }
                request.Modifications.Add(modification);
            }

            connection.SendRequest(request);
            return new LdapModifyResult { Success = true, DistinguishedName = distinguishedName };
        }, cancellationToken);

    public static Task<LdapModifyResult> MoveEntryAsync(
        LdapConnectionOptions options,
        string distinguishedName,
        string newParentDn,
        string? newRdn,
        CancellationToken cancellationToken) => Task.Run(() =>
        {
            using var connection = CreateBoundConnection(options);
            // A null newRdn keeps the entry's own RDN (the DN up to its first unescaped comma), as
            // LDAP needs one. DeleteOldRdn drops the old RDN value from the entry.
            var request = new ModifyDNRequest(distinguishedName, newParentDn,
                newRdn ?? System.Text.RegularExpressions.Regex.Split(distinguishedName, @"(?<!\\),")[0])
            {
                DeleteOldRdn = true
            };
            // The DN is split on commas not preceded by a backslash, so for cn=a\,b,ou=x the kept
            // RDN is cn=a\,b.
            connection.SendRequest(request);
            // The returned DistinguishedName is the DN before the move, not the entry's new
            // location.
            return new LdapModifyResult { Success = true, DistinguishedName = distinguishedName };
        }, cancellationToken);

    public static Task<LdapModifyResult> ModifyGroupMemberAsync(
        LdapConnectionOptions options,
        string groupDn,
        string memberDn,
        string memberAttribute,
        DirectoryAttributeOperation operation,
        CancellationToken cancellationToken) => Task.Run(() =>
        {
            // Changes the single value memberDn on memberAttribute of the group entry, using
            // whatever operation the caller passes, for example Add or Delete.
            using var connection = CreateBoundConnection(options);
            var modification = new DirectoryAttributeModification
            {
                Name = memberAttribute,
                Operation = operation
            };
            modification.Add(memberDn);

            var request = new ModifyRequest(groupDn, Array.Empty<DirectoryAttributeModification>());
            request.Modifications.Add(modification);
            connection.SendRequest(request);
            return new LdapModifyResult { Success = true, DistinguishedName = groupDn };
        }, cancellationToken);

    public static Task<LdapModifyResult> SetEntryLockedAsync(
        LdapConnectionOptions options,
        string entryDn,
        string lockAttribute,
        bool locked,
        string lockValue,
        string unlockMode,
        string? unlockValue,
        CancellationToken cancellationToken) => Task.Run(() =>
        {
            // Locking always writes lockValue with Replace. Unlocking writes unlockValue with
            // Replace when unlockMode equals Replace in any letter case. Any other unlockMode,
            // including an empty one, deletes the attribute.
            using var connection = CreateBoundConnection(options);
            var request = new ModifyRequest(entryDn, Array.Empty<DirectoryAttributeModification>());
            if (locked)
            {
                var mod = new DirectoryAttributeModification
                {
                    Name = lockAttribute,
                    Operation = DirectoryAttributeOperation.Replace
                };
                mod.Add(lockValue);
                request.Modifications.Add(mod);
            }
            else
            {
                if (string.Equals(unlockMode, "Replace", StringComparison.OrdinalIgnoreCase))
                {
                    var mod = new DirectoryAttributeModification
                    {
                        Name = lockAttribute,
                        Operation = DirectoryAttributeOperation.Replace
                    };
                    mod.Add(unlockValue);
                    request.Modifications.Add(mod);
                }
                else
                {
                    // Default unlock mode removes the lock attribute.
                    request.Modifications.Add(new DirectoryAttributeModification
                    {
                        Name = lockAttribute,
                        Operation = DirectoryAttributeOperation.Delete
                    });
                }
            }

            connection.SendRequest(request);
            return new LdapModifyResult { Success = true, DistinguishedName = entryDn };
        }, cancellationToken);

    /// <summary>
    /// Runs the same search as SearchAsync, so any selection of changed entries has to be expressed
    /// in ldapFilter.
    /// </summary>
    public static Task<LdapSearchResult> SearchChangedEntriesAsync(LdapConnectionOptions options, string searchBase, string ldapFilter, string[] attributes, int maxResults, CancellationToken cancellationToken)
        => SearchAsync(options, searchBase, ldapFilter, attributes, maxResults, cancellationToken);

    /// <summary>
    /// Returns an open, bound connection, and the caller owns and disposes it.
    /// </summary>
    private static LdapConnection CreateBoundConnection(LdapConnectionOptions options)
    {
        var connection = CreateConnection(options);
        connection.Credential = new NetworkCredential(options.BindDn, options.BindPassword);
        connection.Bind();
        return connection;
    }

    /// <summary>
    /// Builds the connection without binding. AuthType Basic makes Bind a simple bind with the
    /// credential's DN and password, and the port is taken from options as given.
    /// </summary>
    private static LdapConnection CreateConnection(LdapConnectionOptions options)
    {
        var connection = new LdapConnection(new LdapDirectoryIdentifier(options.Host, options.Port))
        {
            AuthType = AuthType.Basic
        };
        // LDAPv3: OpenLDAP refuses the v2 bind the Linux client would otherwise send.
        connection.SessionOptions.ProtocolVersion = 3;
        if (options.UseSsl)
        {
            connection.SessionOptions.SecureSocketLayer = true;
        }

        return connection;
    }

    /// <summary>
    /// Attribute names are keyed case-insensitively, so cn and CN find the same list, and each
    /// value keeps the order the server sent it in.
    /// </summary>
    private static LdapEntryDto MapEntry(SearchResultEntry entry)
    {
        var attributes = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (string attributeName in entry.Attributes.AttributeNames)
        {
            var values = entry.Attributes[attributeName];
            var list = new List<string>();
            for (var i = 0; i < values.Count; i++)
            {
                // Binary values become Base64, so the bytes 1, 2, 3 map to AQID. Other values use
                // ToString, and a null value becomes an empty string.
                list.Add(values[i] is byte[] bytes
                    ? Convert.ToBase64String(bytes)
                    : values[i]?.ToString() ?? string.Empty);
            }

            attributes[attributeName] = list;
        }

        return new LdapEntryDto
        {
            DistinguishedName = entry.DistinguishedName,
            Attributes = attributes
        };
    }
}
