/*
 * Lists the connection settings that every OpenSearch capability advertises, and lets each
 * capability append its own operation settings after them.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.OpenSearch;

/// <summary>Unified manifest-advertised connection settings.</summary>
internal static class OpenSearchCapabilitySettings
{
    /// <summary>
    /// Expression-bodied, so each read builds a fresh array, and editing one result cannot change
    /// what later callers get.
    /// </summary>
    public static SettingDefinition[] Connection => new[]
    {
        new SettingDefinition { Name = "url", Label = "Cluster URL", Type = "text", Required = true },
        new SettingDefinition
        {
            Name = "authenticationType",
            Label = "Authentication",
            Type = "text",
            DefaultValue = nameof(OpenSearchAuthenticationType.Basic)
        },
        new SettingDefinition { Name = "username", Label = "Username", Type = "text" },
        new SettingDefinition { Name = "password", Label = "Password", Type = "text", IsSecret = true },
        new SettingDefinition { Name = "apiKey", Label = "API Key", Type = "text", IsSecret = true },
        new SettingDefinition { Name = "apiKeyId", Label = "API Key ID", Type = "text" },
        new SettingDefinition { Name = "bearerToken", Label = "Bearer Token", Type = "text", IsSecret = true },
        new SettingDefinition { Name = "awsRegion", Label = "AWS Region", Type = "text" },
        new SettingDefinition { Name = "awsAccessKeyId", Label = "AWS Access Key ID", Type = "text", IsSecret = true },
        new SettingDefinition { Name = "awsSecretAccessKey", Label = "AWS Secret Access Key", Type = "text", IsSecret = true },
        new SettingDefinition { Name = "awsSessionToken", Label = "AWS Session Token", Type = "text", IsSecret = true },
        new SettingDefinition { Name = "certificateFingerprint", Label = "TLS certificate fingerprint", Type = "text" },
        new SettingDefinition
        {
            Name = "skipTlsVerification",
            Label = "Skip TLS verification",
            Type = "boolean",
            DefaultValue = "false"
        },
    };

    /// <summary>
    /// Returns the connection settings first, then the operation settings in argument order. Names
    /// are not de-duplicated, so an operation setting that reuses a connection name appears twice.
    /// For example, the 13 connection entries plus 2 operation entries give 15; with no arguments,
    /// the result is a copy of Connection.
    /// </summary>
    public static SettingDefinition[] Merge(params SettingDefinition[] operation)
    {
        // Read once, so the array length and the copied contents come from the same array.
        var connection = Connection;
        var combined = new SettingDefinition[connection.Length + operation.Length];
        connection.CopyTo(combined, 0);
        operation.CopyTo(combined, connection.Length);
        return combined;
    }
}
