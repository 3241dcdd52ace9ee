/*
 * Declares the iCloud inbound mail connector to the engine. It gives the connector's identity,
 * display data and cloud support, plus two capabilities: a mail-received trigger and a read
 * action. Both capabilities use the same settings list from ICloudInboundSettings. That list puts
 * the account name, app password and IMAP host in front of the shared read-operation settings. The
 * executors for this connector report the same connector and capability id strings as are declared
 * here.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connectors.ICloud;

/// <summary>
/// Inbound iCloud Mail — <c>username</c> / <c>appPassword</c> on the account.
/// Reads via IMAP with folder, keyword and priority filters.
/// </summary>
public sealed class ICloudInboundConnectorDefinition : DeviceConnectorDefinition
{
    /// <inheritdoc />
    public override string ConnectorId => "iCloudInbound";

    /// <inheritdoc />
    public override string DisplayName => "iCloud Mail Inbound";

    /// <inheritdoc />
    public override string Icon => "📥";

    /// <inheritdoc />
    public override string Color => "#555555";

    /// <inheritdoc />
    public override string Description =>
        "Read Apple iCloud Mail via IMAP — folder, keywords, and priority filters.";

    /// <inheritdoc />
    public override bool SupportsCloudExecution => true;

    /// <inheritdoc />
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new()
        {
            // The trigger takes no input and emits one email object with totalMatched. The
            // readEmails action below emits an emails array instead.
            CapabilityId = "emailReceived",
            DisplayName = "iCloud Mail Received",
            Icon = "📬",
            Category = "trigger",
            CapabilityType = CapabilityType.EmailTrigger,
            SecurityLevel = SecurityLevel.Trusted,
            CloudCompatible = true,
            HasInput = false,
            HasOutput = true,
            Settings = ICloudInboundSettings.All,
            OutputsSchema = new Dictionary<string, object>
            {
                ["email"] = "object",
                ["totalMatched"] = "number"
            }
        },
        new()
        {
            CapabilityId = "readEmails",
            DisplayName = "Read iCloud Mail",
            Icon = "📥",
            Category = "integration",
            CapabilityType = CapabilityType.Integration,
            SecurityLevel = SecurityLevel.Trusted,
            CloudCompatible = true,
            Settings = ICloudInboundSettings.All,
            OutputsSchema = new Dictionary<string, object>
            {
                ["totalMatched"] = "number",
                ["emails"] = "array"
            }
        }
    ];
}

/// <summary>
/// Holds the settings list shared by both inbound capabilities.
/// </summary>
internal static class ICloudInboundSettings
{
    /// <summary>
    /// Being expression-bodied, All builds a new array on every read, so each capability gets its
    /// own copy. The spread at the end appends the shared read-operation settings after the three
    /// account settings.
    /// </summary>
    public static SettingDefinition[] All =>
    [
        new SettingDefinition
        {
            // The names username, appPassword and imapHost are the keys the read executor looks up
            // in its merged settings. For imapHost it passes the ICloudImap host as the fallback.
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
        new SettingDefinition { Name = "imapHost", Label = "IMAP host", Type = "text", DefaultValue = "imap.mail.me.com" },
        .. EmailCapabilitySettings.ReadOperation
    ];
}
