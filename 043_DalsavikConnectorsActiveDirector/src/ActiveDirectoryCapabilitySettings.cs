/*
 * Declares the setting definitions the Active Directory capabilities expose: Connection holds the
 * server and bind fields, with bindPassword flagged IsSecret, and Search extends it with optional
 * query fields.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connectors.ActiveDirectory;

internal static class ActiveDirectoryCapabilitySettings
{
    public static SettingDefinition[] Connection =>
    [
        new() { Name = "host", Label = "Domain controller host", Type = "text", Required = true },
        new() { Name = "port", Label = "Port", Type = "number", DefaultValue = "389" },
        new() { Name = "useSsl", Label = "Use LDAPS (SSL/TLS)", Type = "toggle", DefaultValue = "false" },
        new() { Name = "baseDn", Label = "Base DN (e.g. DC=corp,DC=local)", Type = "text", Required = true },
        new() { Name = "bindDn", Label = "Bind DN (service account)", Type = "text", Required = true },
        new()
        {
            Name = "bindPassword",
            Label = "Bind password",
            Type = "text",
            Required = true,
            IsSecret = true
        }
    ];

    /// <summary>
    /// Search spreads Connection first, so its six connection fields come before the four search
    /// fields; both properties build a new array on each read.
    /// </summary>
    public static SettingDefinition[] Search =>
    [
        .. Connection,
        new() { Name = "searchBase", Label = "Search base (optional)", Type = "text" },
        new() { Name = "ldapFilter", Label = "LDAP filter (optional for presets)", Type = "text" },
        new() { Name = "attributes", Label = "Attributes (comma-separated)", Type = "text" },
        new() { Name = "maxResults", Label = "Max results", Type = "number", DefaultValue = "50" }
    ];
}
