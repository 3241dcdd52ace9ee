/*
 * Declares the iCloud outbound mail connector with its identity, display data, cloud support and a
 * single sendEmail capability. That capability's settings start with the account name, app
 * password and SMTP host from ICloudOutboundSettings, followed by the shared send-operation
 * settings. ICloudOutboundSendEmailExecutor reports the same connector and capability ids.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connectors.ICloud;

/// <summary>Outbound iCloud Mail with priority.</summary>
public sealed class ICloudOutboundConnectorDefinition : DeviceConnectorDefinition
{
    /// <inheritdoc />
    public override string ConnectorId => "iCloudOutbound";

    /// <inheritdoc />
    public override string DisplayName => "iCloud Mail Outbound";

    /// <inheritdoc />
    public override string Icon => "📤";

    /// <inheritdoc />
    public override string Color => "#555555";

    /// <inheritdoc />
    public override string Description => "Send email via Apple iCloud SMTP with configurable priority.";

    /// <inheritdoc />
    public override bool SupportsCloudExecution => true;

    /// <inheritdoc />
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new()
        {
            // Declares no input flags. Its output is an ok boolean and a messageId string,
            // matching the object the send executor returns.
            CapabilityId = "sendEmail",
            DisplayName = "Send iCloud Mail",
            Icon = "📤",
            Category = "integration",
            CapabilityType = CapabilityType.Integration,
            SecurityLevel = SecurityLevel.Trusted,
            CloudCompatible = true,
            Settings = ICloudOutboundSettings.All,
            OutputsSchema = new Dictionary<string, object>
            {
                ["ok"] = "boolean",
                ["messageId"] = "string"
            }
        }
    ];
}

/// <summary>
/// Holds the settings list for the sendEmail capability.
/// </summary>
internal static class ICloudOutboundSettings
{
    /// <summary>
    /// Expression-bodied, so each read returns a fresh array. The spread appends
    /// EmailCapabilitySettings.SendOperation after the account settings.
    /// </summary>
    public static SettingDefinition[] All =>
    [
        new SettingDefinition
        {
            // The executor looks up username and appPassword, which are marked required, and the
            // optional smtpHost under these exact names.
            Name = "username",
            Label = "Apple ID email",
            Type = "text",
            Required = true
        },
        new SettingDefinition
        {
            Name = "appPassword",
            Label = "App-specific password",
            Type = "text",
            Required = true,
            IsSecret = true
        },
        new SettingDefinition { Name = "smtpHost", Label = "SMTP host", Type = "text", DefaultValue = "smtp.mail.me.com" },
        .. EmailCapabilitySettings.SendOperation
    ];
}
