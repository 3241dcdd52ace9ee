/*
 * Runs directory operations against an Active Directory server over LDAP for the connector:
 * searching, reading one entry, checking a user's password, creating, updating, moving, enabling
 * and disabling users, and creating groups and changing their members. Each public method does its
 * blocking LDAP work inside Task.Run on a fresh connection that it opens, binds and disposes, so
 * calls share no connection or state. The cancellation token only stops a task that has not
 * started yet. Entries come back through MapEntry as DTOs with string values. Failed requests
 * surface as exceptions from SendRequest, except in AuthenticateAsync, which turns them into a
 * result.
 */
using System.DirectoryServices.Protocols;
using System.Net;
using System.Text;

namespace Dalsavik.Connectors.ActiveDirectory;

internal static class ActiveDirectoryClient
{
    /// <summary>
    /// Bit of userAccountControl that SetUserEnabledAsync sets or clears and that MapEntry tests to
    /// fill Enabled.
    /// </summary>
    private const int UfAccountDisable = 0x0002;

    /// <summary>
    /// Succeeds only if the service account in options can bind and then read the base entry of
    /// BaseDn. Any failure, such as a rejected bind or an absent BaseDn, is thrown from the task
    /// rather than returned.
    /// </summary>
    public static Task TestConnectionAsync(ActiveDirectoryConnectionOptions options, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            using var connection = CreateBoundConnection(options);
            // A base-scope search with the match-all filter reads just the one entry at BaseDn.
            var request = new SearchRequest(options.BaseDn, "(objectClass=*)", SearchScope.Base);
            _ = connection.SendRequest(request);
        }, cancellationToken);
    }

    public static Task<ActiveDirectorySearchResult> SearchAsync(
        ActiveDirectoryConnectionOptions options,
        string searchBase,
        string ldapFilter,
        string[] attributes,
        int maxResults,
        CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            using var connection = CreateBoundConnection(options);
            // SizeLimit is held to 1 through 500. A maxResults of 1000 asks the server for at most
            // 500 entries, and 0 or a negative value asks for 1.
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
            var entries = new List<ActiveDirectoryEntryDto>();
            foreach (SearchResultEntry entry in response.Entries)
            {
                entries.Add(MapEntry(entry));
                // The count is checked after the add, so the loop stops once maxResults entries
                // are taken. With a maxResults of 0, the first entry is still kept.
                if (entries.Count >= maxResults)
                {
                    break;
                }
            }

            // TotalFound is the number of entries returned here, not how many the server matched
            // in all.
            return new ActiveDirectorySearchResult
            {
                Entries = entries,
                TotalFound = entries.Count
            };
        }, cancellationToken);
    }

    /// <summary>
    /// Reads one entry by DN with a base-scope search and returns null when the response holds no
    /// entry. It runs the same query as the private GetEntry, but on its own bound connection.
    /// </summary>
    public static Task<ActiveDirectoryEntryDto?> GetEntryAsync(
        ActiveDirectoryConnectionOptions options,
        string distinguishedName,
        string[] attributes,
        CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            using var connection = CreateBoundConnection(options);
            var request = new SearchRequest(distinguishedName, "(objectClass=*)", SearchScope.Base, attributes);
            var response = (SearchResponse)connection.SendRequest(request);
            return response.Entries.Count == 0 ? null : MapEntry(response.Entries[0]);
        }, cancellationToken);
    }

    /// <summary>
    /// Checks a password by binding a new connection as bindIdentity instead of the service
    /// account. The outcome, success or the error message, is returned and never thrown.
    /// </summary>
    public static Task<ActiveDirectoryAuthenticateResult> AuthenticateAsync(
        ActiveDirectoryConnectionOptions options,
        string bindIdentity,
        string password,
        CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            // An empty password is turned away before any bind: under LDAP, a simple bind with a
            // name and no password is an unauthenticated bind, which a server may accept without
            // any password check.
            if (string.IsNullOrEmpty(password))
            {
                return new ActiveDirectoryAuthenticateResult
                {
                    Authenticated = false,
                    Error = "Password is required."
                };
            }

            try
            {
                // Uses CreateConnection, not CreateBoundConnection, because the bind here must use
                // the caller's identity, not the service account.
                using var connection = CreateConnection(options);
                connection.Credential = new NetworkCredential(bindIdentity, password);
                connection.AuthType = AuthType.Basic;
                connection.Bind();
                return new ActiveDirectoryAuthenticateResult { Authenticated = true };
            }
            catch (LdapException ex)
            {
                return new ActiveDirectoryAuthenticateResult
                {
                    Authenticated = false,
                    Error = ex.Message
                };
            }
            catch (Exception ex)
            {
                return new ActiveDirectoryAuthenticateResult
                {
                    Authenticated = false,
                    Error = ex.Message
                };
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Reads the current userAccountControl and writes it back with only the disable bit changed,
    /// so every other flag is kept. For example, 514 with enabled true gives 514 &amp; ~2 = 512,
    /// and 512 with enabled false gives 512 | 2 = 514.
    /// </summary>
    public static Task<ActiveDirectoryModifyResult> SetUserEnabledAsync(
        ActiveDirectoryConnectionOptions options,
        string userDn,
        bool enabled,
        CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            using var connection = CreateBoundConnection(options);
            var entry = GetEntry(connection, userDn, ["userAccountControl"]);
            if (entry is null)
            {
                return new ActiveDirectoryModifyResult { Success = false, Error = "User not found." };
            }

            // A missing or unparsable value counts as 0, so the value written is then 0 or 2.
            var flags = ParseUserAccountControl(entry);
            var newFlags = enabled
                ? flags & ~UfAccountDisable
                : flags | UfAccountDisable;

            // Replace puts the one new decimal value in place of whatever the attribute held.
            var modification = new DirectoryAttributeModification
            {
                Name = "userAccountControl",
                Operation = DirectoryAttributeOperation.Replace
            };
            modification.Add(newFlags.ToString());
            var request = new ModifyRequest(userDn);
            request.Modifications.Add(modification);
            _ = connection.SendRequest(request);
            return new ActiveDirectoryModifyResult { Success = true };
        }, cancellationToken);
    }

    public static Task<ActiveDirectoryModifyResult> AddUserToGroupAsync(
        ActiveDirectoryConnectionOptions options,
        string groupDn,
        string userDn,
        CancellationToken cancellationToken)
    {
        return ModifyGroupMemberAsync(options, groupDn, userDn, DirectoryAttributeOperation.Add, cancellationToken);
    }

    public static Task<ActiveDirectoryModifyResult> RemoveUserFromGroupAsync(
        ActiveDirectoryConnectionOptions options,
        string groupDn,
        string userDn,
        CancellationToken cancellationToken)
    {
        return ModifyGroupMemberAsync(options, groupDn, userDn, DirectoryAttributeOperation.Delete, cancellationToken);
    }

    /// <summary>
    /// Creates the user in three requests on one connection: the add with the account disabled,
    /// then the password, then the enable. Each SendRequest throws on a failed result. If the
    /// password or enable step fails, the entry stays created but disabled.
    /// </summary>
    public static Task<ActiveDirectoryModifyResult> CreateUserAsync(
        ActiveDirectoryConnectionOptions options,
        string userDn,
        string sAmAccountName,
        string password,
        string? userPrincipalName,
        string? displayName,
        string? mail,
        CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            using var connection = CreateBoundConnection(options);
            var addRequest = new AddRequest(userDn);
            addRequest.Attributes.Add(new DirectoryAttribute("objectClass", "top", "person", "organizationalPerson", "user"));
            // cn is taken from the first RDN of userDn so it matches the naming value. For
            // example, "CN=Jo Smith,OU=Users" gives cn "Jo Smith".
            addRequest.Attributes.Add(new DirectoryAttribute("cn", ExtractCn(userDn)));
            addRequest.Attributes.Add(new DirectoryAttribute("sAMAccountName", sAmAccountName));
            // 514 has the UfAccountDisable bit (2) set, so the account is created disabled until
            // its password is in place.
            addRequest.Attributes.Add(new DirectoryAttribute("userAccountControl", "514"));
            // Blank optional values are left out entirely rather than written as empty attributes.
            if (!string.IsNullOrWhiteSpace(userPrincipalName))
            {
                addRequest.Attributes.Add(new DirectoryAttribute("userPrincipalName", userPrincipalName));
            }

            if (!string.IsNullOrWhiteSpace(displayName))
            {
                addRequest.Attributes.Add(new DirectoryAttribute("displayName", displayName));
            }

            if (!string.IsNullOrWhiteSpace(mail))
            {
                addRequest.Attributes.Add(new DirectoryAttribute("mail", mail));
            }

            _ = connection.SendRequest(addRequest);

            // unicodePwd takes the password wrapped in double quotes as UTF-16LE bytes, which
            // EncodePassword builds.
            var pwdMod = new DirectoryAttributeModification
            {
                Name = "unicodePwd",
                Operation = DirectoryAttributeOperation.Add
            };
            pwdMod.Add(EncodePassword(password));
            var pwdRequest = new ModifyRequest(userDn);
            pwdRequest.Modifications.Add(pwdMod);
            _ = connection.SendRequest(pwdRequest);

            var enableMod = new DirectoryAttributeModification
            {
                Name = "userAccountControl",
                Operation = DirectoryAttributeOperation.Replace
            };
            // 512 is 514 with the UfAccountDisable bit cleared, so this enables the account. It
            // replaces the whole value, not just that bit.
            enableMod.Add("512");
            var enableRequest = new ModifyRequest(userDn);
            enableRequest.Modifications.Add(enableMod);
            _ = connection.SendRequest(enableRequest);

            return new ActiveDirectoryModifyResult { Success = true };
        }, cancellationToken);
    }

    /// <summary>
    /// Sends every attribute as a Replace inside one ModifyRequest, so under LDAP the server
    /// applies all of them or none. An attribute with an empty value array becomes a replace with
    /// no values, which LDAP treats as removing that attribute.
    /// </summary>
    public static Task<ActiveDirectoryModifyResult> UpdateUserAsync(
        ActiveDirectoryConnectionOptions options,
        string userDn,
        IReadOnlyDictionary<string, string[]> attributes,
        CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            using var connection = CreateBoundConnection(options);
            var request = new ModifyRequest(userDn);
            foreach (var attribute in attributes)
            {
                var modification = new DirectoryAttributeModification
                {
                    Name = attribute.Key,
                    Operation = DirectoryAttributeOperation.Replace
                };
                foreach (var value in attribute.Value)
                {
                    modification.Add(value);
                }

                request.Modifications.Add(modification);
            }

            _ = connection.SendRequest(request);
            return new ActiveDirectoryModifyResult { Success = true };
        }, cancellationToken);
    }

    public static Task<ActiveDirectoryModifyResult> MoveUserAsync(
        ActiveDirectoryConnectionOptions options,
        string userDn,
        string newParentDn,
        string? newCn,
        CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            using var connection = CreateBoundConnection(options);
            // A null or blank newCn keeps the entry's current RDN under the new parent (the new
            // RDN is required by LDAP, so it is passed as it stands, up to its first unescaped comma).
            var cn = string.IsNullOrWhiteSpace(newCn)
                ? FirstRdn(userDn)
                : $"CN={ActiveDirectoryExecutorHelpers.EscapeRdnValue(newCn)}";
            // DeleteOldRdn removes the old RDN value from the entry's attributes, so only the new
            // naming value remains after the move.
            var request = new ModifyDNRequest(userDn, newParentDn, cn)
            {
                DeleteOldRdn = true
            };
            _ = connection.SendRequest(request);
            return new ActiveDirectoryModifyResult { Success = true };
        }, cancellationToken);
    }

    /// <summary>
    /// Writes groupType as the decimal string of the int given. The cn comes from the first RDN of
    /// groupDn, as for users.
    /// </summary>
    public static Task<ActiveDirectoryModifyResult> CreateGroupAsync(
        ActiveDirectoryConnectionOptions options,
        string groupDn,
        string? description,
        int groupType,
        CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            using var connection = CreateBoundConnection(options);
            var request = new AddRequest(groupDn);
            request.Attributes.Add(new DirectoryAttribute("objectClass", "top", "group"));
            request.Attributes.Add(new DirectoryAttribute("cn", ExtractCn(groupDn)));
            request.Attributes.Add(new DirectoryAttribute("groupType", groupType.ToString()));
            if (!string.IsNullOrWhiteSpace(description))
            {
                request.Attributes.Add(new DirectoryAttribute("description", description));
            }

            _ = connection.SendRequest(request);
            return new ActiveDirectoryModifyResult { Success = true };
        }, cancellationToken);
    }

    /// <summary>
    /// Runs exactly the SearchAsync path. Which entries count as changed depends only on the
    /// ldapFilter the caller passes.
    /// </summary>
    public static Task<ActiveDirectorySearchResult> SearchChangedAsync(
        ActiveDirectoryConnectionOptions options,
        string searchBase,
        string ldapFilter,
        string[] attributes,
        int maxResults,
        CancellationToken cancellationToken)
    {
        return SearchAsync(options, searchBase, ldapFilter, attributes, maxResults, cancellationToken);
    }

    private static byte[] EncodePassword(string password)
    {
        // For example, abc becomes "abc" with its quotes, 5 characters, which encode as 10
        // UTF-16LE bytes.
        var quoted = $"\"{password}\"";
        return Encoding.Unicode.GetBytes(quoted);
    }

    /// <summary>
    /// The DN up to its first comma that is not escaped. A DN starting with a comma, or with
    /// none, is used whole.
    /// </summary>
    private static string FirstRdn(string dn)
    {
        var comma = 0;
        // Tracing "CN=Smith\, Jo,OU=Users": the backslash at index 8 moves comma to 10, past the
        // escaped comma, and the loop stops at index 13, giving "CN=Smith\, Jo". A trailing
        // backslash steps past the end, which the check below treats as no comma.
        while (comma < dn.Length && dn[comma] != ',')
            comma += dn[comma] == '\\' ? 2 : 1;
        return comma > 0 && comma < dn.Length ? dn[..comma] : dn;
    }

    private static string ExtractCn(string dn)
    {
        // Only the first RDN is used, and its escaped characters are unescaped.
        var firstRdn = FirstRdn(dn);
        // For example, "CN=Jo Smith,OU=Users,DC=x" gives "Jo Smith" and "CN=Smith\, Jo,OU=Users"
        // gives "Smith, Jo". A first RDN with another type, such as "OU=...", comes back with its
        // prefix unchanged.
        return System.Text.RegularExpressions.Regex.Replace(
            firstRdn.StartsWith("CN=", StringComparison.OrdinalIgnoreCase) ? firstRdn[3..] : firstRdn,
            @"\\([,+""\\<>;=# ])", "$1");
    }

    /// <summary>
    /// Adds or deletes one value of the group's member attribute. LDAP rejects adding a value
    /// already present and deleting one that is absent, so re-adding a member or removing a
    /// non-member throws from SendRequest.
    /// </summary>
    private static Task<ActiveDirectoryModifyResult> ModifyGroupMemberAsync(
        ActiveDirectoryConnectionOptions options,
        string groupDn,
        string userDn,
        DirectoryAttributeOperation operation,
        CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            using var connection = CreateBoundConnection(options);
            var modification = new DirectoryAttributeModification
            {
                Name = "member",
                Operation = operation
            };
            modification.Add(userDn);

            var request = new ModifyRequest(groupDn);
            request.Modifications.Add(modification);
            _ = connection.SendRequest(request);
            return new ActiveDirectoryModifyResult { Success = true };
        }, cancellationToken);
    }

    /// <summary>
    /// Same base-scope read as GetEntryAsync, but on a connection the caller has already bound and
    /// still owns.
    /// </summary>
    private static ActiveDirectoryEntryDto? GetEntry(LdapConnection connection, string dn, string[] attributes)
    {
        var request = new SearchRequest(dn, "(objectClass=*)", SearchScope.Base, attributes);
        var response = (SearchResponse)connection.SendRequest(request);
        return response.Entries.Count == 0 ? null : MapEntry(response.Entries[0]);
    }

    /// <summary>
    /// Reads only the first value. A missing attribute, an empty list or text that does not parse
    /// as an int all give 0.
    /// </summary>
    private static int ParseUserAccountControl(ActiveDirectoryEntryDto entry)
    {
        if (!entry.Attributes.TryGetValue("userAccountControl", out var values) || values.Count == 0)
        {
            return 0;
        }

        return int.TryParse(values[0], out var flags) ? flags : 0;
    }

    /// <summary>
    /// Returns a connection bound with BindDn and BindPassword from options. The caller owns it,
    /// and each public method disposes it with using.
    /// </summary>
    private static LdapConnection CreateBoundConnection(ActiveDirectoryConnectionOptions options)
    {
        var connection = CreateConnection(options);
        connection.Credential = new NetworkCredential(options.BindDn, options.BindPassword);
        connection.Bind();
        return connection;
    }

    /// <summary>
    /// Builds an unbound connection to Host and Port with simple (Basic) auth. UseSsl turns on SSL
    /// for the session on whatever port options gives.
    /// </summary>
    private static LdapConnection CreateConnection(ActiveDirectoryConnectionOptions options)
    {
        var identifier = new LdapDirectoryIdentifier(options.Host, options.Port);
        var connection = new LdapConnection(identifier)
        {
            AuthType = AuthType.Basic
        };
        // LDAPv3, as AD speaks it: on Linux the client would otherwise bind as v2, which has no
        // new-superior rename (moveUser).
        connection.SessionOptions.ProtocolVersion = 3;

        if (options.UseSsl)
        {
            connection.SessionOptions.SecureSocketLayer = true;
        }

        return connection;
    }

    /// <summary>
    /// Turns a search entry into a DTO in which every attribute value is a string.
    /// </summary>
    private static ActiveDirectoryEntryDto MapEntry(SearchResultEntry entry)
    {
        // The case-insensitive comparer lets lookups such as "userAccountControl" match however
        // the server spells the name.
        var attributes = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (string attrName in entry.Attributes.AttributeNames)
        {
            var attr = entry.Attributes[attrName];
            var values = new List<string>();
            for (var i = 0; i < attr.Count; i++)
            {
                // Raw objectGUID bytes become a Guid in the hyphenated "D" form, using the byte
                // layout that the Guid(byte[]) constructor reads.
                if (attrName.Equals("objectGUID", StringComparison.OrdinalIgnoreCase) && attr[i] is byte[] guidBytes)
                {
                    values.Add(new Guid(guidBytes).ToString("D"));
                    continue;
                }

                // Other byte-array values become Base64, and a null value becomes an empty string,
                // so no list holds nulls.
                values.Add(attr[i] is byte[] binary
                    ? Convert.ToBase64String(binary)
                    : attr[i]?.ToString() ?? string.Empty);
            }

            attributes[attrName] = values;
        }

        // Enabled stays null when userAccountControl is absent or unparsable, for example when it
        // was not among the requested attributes. Callers can then tell unknown from disabled.
        bool? enabled = null;
        if (attributes.TryGetValue("userAccountControl", out var uacValues) &&
            uacValues.Count > 0 &&
            int.TryParse(uacValues[0], out var uac))
        {
            enabled = (uac & UfAccountDisable) == 0;
        }

        // The DistinguishedName comes straight from the search entry; attribute names keep the
        // spelling the server returned.
        return new ActiveDirectoryEntryDto
        {
            DistinguishedName = entry.DistinguishedName!,
            Attributes = attributes,
            Enabled = enabled
        };
    }
}
