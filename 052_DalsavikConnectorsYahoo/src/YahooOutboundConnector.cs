/*
 * Describes the Yahoo outbound connector to the engine as one sendEmail sender capability. Its
 * settings combine Yahoo account fields with the shared send-operation settings, and its outputs
 * are an ok flag and a message id.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connectors.Yahoo;

public sealed class YahooOutboundConnectorDefinition : DeviceConnectorDefinition
{
    public override string ConnectorId            => "yahooOutbound";
    public override string DisplayName            => "Yahoo Mail Outbound";
    public override string Icon                   => "📤";
    public override string Color                  => "#6001d2";
    public override string Description            => "Send email via Yahoo SMTP with configurable priority.";
    public override bool SupportsCloudExecution   => true;

    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new CapabilityContract
        {
            // Uses the same connector and capability ids as YahooOutboundSendEmailExecutor, which
            // reads the username, appPassword and smtpHost settings declared below.
            CapabilityId    = "sendEmail",
            DisplayName     = "Send Yahoo Mail",
            Icon            = "📤",
            Category        = "integration",
            CapabilityType  = CapabilityType.Sender,
            SecurityLevel   = SecurityLevel.Standard,
            CloudCompatible = true,
            Settings        = YahooOutboundSettings.All,
            OutputsSchema   = new Dictionary<string, object?>
            {
                ["ok"] = "boolean",
                ["messageId"] = "string",
            },
        },
    ];
}

internal static class YahooOutboundSettings
{
    /// <summary>
    /// The property is expression-bodied, so each read builds a fresh array. It holds the username,
    /// a secret app password and an SMTP host that defaults to Yahoo's server, followed by every
    /// shared send setting spread in after them.
    /// </summary>
    public static SettingDefinition[] All =>
    [
        new SettingDefinition
        {
            Name = "username", Label = "Yahoo email address", Type = "text", Required = true,
        },
        new SettingDefinition
        {
            Name = "appPassword", Label = "App password", Type = "text", Required = true, IsSecret = true,
        },
        new SettingDefinition { Name = "smtpHost", Label = "SMTP host", Type = "text", DefaultValue = "smtp.mail.yahoo.com" },
        .. EmailCapabilitySettings.SendOperation,
    ];
}
