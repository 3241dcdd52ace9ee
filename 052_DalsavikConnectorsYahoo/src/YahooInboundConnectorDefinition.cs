/*
 * Describes the Yahoo inbound connector to the platform: its identity, its display metadata and
 * two capabilities that share one settings list. One is a trigger that outputs a single email
 * object with the match count. The other is a service that outputs the emails array with the
 * count. YahooInboundSettings puts the Yahoo credentials and IMAP host ahead of the shared
 * read-operation settings. The executor in this program reports the same connector id and the
 * readEmails capability id.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connectors.Yahoo;

public sealed class YahooInboundConnectorDefinition : DeviceConnectorDefinition
{
    public override string ConnectorId => "yahooInbound";

    public override string DisplayName => "Yahoo Mail Inbound";

    public override string Icon => "📥";

    public override string Color => "#6001d2";

    public override string Description =>
        "Read Yahoo Mail via IMAP — folder, keywords, and priority filters.";

    public override bool SupportsCloudExecution => true;

    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new CapabilityContract
        {
            // The trigger declares no input and emits one "email" at a time, while readEmails
            // outputs the whole "emails" array.
            CapabilityId = "emailReceived",
            DisplayName = "Yahoo Mail Received",
            Icon = "📬",
            Category = "trigger",
            CapabilityType = CapabilityType.Trigger,
            SecurityLevel = SecurityLevel.Standard,
            CloudCompatible = true,
            HasInput = false,
            HasOutput = true,
            Settings = YahooInboundSettings.All,
            OutputsSchema = new Dictionary<string, object?>
            {
                ["email"] = "object",
                ["totalMatched"] = "number"
            }
        },
        new CapabilityContract
        {
            CapabilityId = "readEmails",
            DisplayName = "Read Yahoo Mail",
            Icon = "📥",
            Category = "integration",
            CapabilityType = CapabilityType.Service,
            SecurityLevel = SecurityLevel.Standard,
            CloudCompatible = true,
            Settings = YahooInboundSettings.All,
            OutputsSchema = new Dictionary<string, object?>
            {
                ["totalMatched"] = "number",
                ["emails"] = "array"
            }
        }
    ];
}

internal static class YahooInboundSettings
{
    /// <summary>
    /// A new array is built on each access. The spread appends the shared read settings after the
    /// Yahoo-specific ones.
    /// </summary>
    public static SettingDefinition[] All =>
    [
        new()
        {
            // The executor passes this value as the IMAP login; it is also used as the sender
            // address.
            Name = "username",
            Label = "Yahoo email address",
            Type = "text",
            Required = true
        },
        new()
        {
            Name = "appPassword",
            Label = "App password",
            Type = "text",
            Required = true,
            IsSecret = true
        },
        new() { Name = "imapHost", Label = "IMAP host", Type = "text", DefaultValue = "imap.mail.yahoo.com" },
        .. EmailCapabilitySettings.ReadOperation
    ];
}
