using Dalsavik.Core.Connectors;

namespace Dalsavik.Connectors.Ldap;

/// <summary>
/// Base setting sets the LDAP capabilities start from; names are the keys LdapExecutorHelpers and
/// the executors read (node settings, else device configuration).
/// </summary>
internal static class LdapCapabilitySettings
{
    /// <summary>
    /// These are properties, not fields. Each read builds a new array of new definitions, so a
    /// caller that edits one does not alter the shared sets.
    /// </summary>
    public static SettingDefinition[] Connection =>
    [
        new() { Name = "ldapHost", Label = "LDAP host", Type = "text", Required = true, Placeholder = "ldap.example.com" },
        new() { Name = "ldapPort", Label = "Port", Type = "number", DefaultValue = "389" },
        new() { Name = "ldapUseSsl", Label = "Use SSL (LDAPS)", Type = "toggle", DefaultValue = "false" },
        new() { Name = "ldapBindDn", Label = "Bind DN", Type = "text", Required = true, Placeholder = "cn=admin,dc=example,dc=com" },
        new() { Name = "ldapBindPassword", Label = "Bind password", Type = "text", Required = true, IsSecret = true },
        new() { Name = "baseDn", Label = "Base DN", Type = "text", Placeholder = "dc=example,dc=com" },
    ];

    /// <summary>
    /// The derived sets spread Connection first. The connection settings therefore always lead and
    /// appear once per set.
    /// </summary>
    public static SettingDefinition[] Search =>
    [
        .. Connection,
        new() { Name = "ldapFilter", Label = "LDAP filter", Type = "text", Placeholder = "(objectClass=inetOrgPerson)" },
        new() { Name = "attributes", Label = "Attributes (comma-separated)", Type = "text" },
        new() { Name = "maxResults", Label = "Max results", Type = "number", DefaultValue = "50" },
    ];

    /// <summary>
    /// Defaults are strings, like every setting value. unlockValue has no default; by its option
    /// label, only the Replace mode writes it.
    /// </summary>
    public static SettingDefinition[] LockSettings =>
    [
        .. Connection,
        new() { Name = "lockAttribute", Label = "Lock attribute", Type = "text", DefaultValue = "pwdAccountLockedTime" },
        new() { Name = "lockValue", Label = "Lock value", Type = "text", DefaultValue = "000001010000Z" },
        new() { Name = "unlockMode", Label = "Unlock mode", Type = "select", DefaultValue = "Delete",
            Options = [new() { Value = "Delete", Label = "Delete attribute" }, new() { Value = "Replace", Label = "Replace with unlock value" }] },
        new() { Name = "unlockValue", Label = "Unlock value", Type = "text" },
    ];

    public static SettingDefinition[] WriteConnection =>
    [
        .. Connection,
        new() { Name = "memberAttribute", Label = "Member attribute", Type = "text", DefaultValue = "member" },
    ];
}
