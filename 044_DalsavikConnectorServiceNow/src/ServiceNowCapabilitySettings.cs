/*
 * Defines the connection settings shared by ServiceNow capabilities: instance URL, OAuth client
 * credentials and user credentials, with the client secret and password flagged as secret. It also
 * joins these with a capability's own settings.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.ServiceNow;

internal static class ServiceNowCapabilitySettings
{
    /// <summary>
    /// Expression-bodied, so each read builds a fresh array of fresh definitions, and changing one
    /// result never reaches another.
    /// </summary>
    public static SettingDefinition[] Connection =>
    [
        new()
        {
            Name = "instanceUrl",
            Label = "Instance URL",
            Type = "text",
            Required = true,
        },
        new()
        {
            Name = "clientId",
            Label = "OAuth Client ID",
            Type = "text",
            Required = true,
        },
        new()
        {
            Name = "clientSecret",
            Label = "OAuth Client Secret",
            Type = "text",
            Required = true,
            IsSecret = true,
        },
        new()
        {
            Name = "username",
            Label = "Username",
            Type = "text",
            Required = true,
        },
        new()
        {
            Name = "password",
            Label = "Password",
            Type = "text",
            Required = true,
            IsSecret = true,
        },
    ];

    /// <summary>
    /// Connection settings come first, then the operation's settings in the order given. With 5
    /// connection and 2 operation settings the result has 7, and the operation's sit at indexes 5
    /// and 6. Duplicate names are not checked.
    /// </summary>
    public static SettingDefinition[] Merge(params SettingDefinition[] operation)
    {
        var connection = Connection;
        var merged = new SettingDefinition[connection.Length + operation.Length];
        connection.CopyTo(merged, 0);
        operation.CopyTo(merged, connection.Length);
        return merged;
    }
}
