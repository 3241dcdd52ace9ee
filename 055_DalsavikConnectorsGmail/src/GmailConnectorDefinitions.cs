/*
 * Describes the two Gmail connectors to the connector framework. The inbound one offers a trigger
 * and a read step, and the outbound one offers a send step. Each capability points at a shared
 * settings list and declares the output keys its executor returns. The connector and capability
 * ids here must equal the ids that the executors in the other files override, so each step can be
 * paired with its executor.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connectors.Gmail;

public sealed class GmailInboundConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// This must equal the ConnectorId returned by both inbound executors.
    /// </summary>
    public override string ConnectorId => "gmailInbound";
    public override string DisplayName => "Gmail Inbound";
    public override string Icon => "📥";
    public override string Color => "#ea4335";
    public override string Description => "Read Gmail inbox via IMAP — folder, keywords, and priority filters.";
    public override bool SupportsCloudExecution => true;

    /// <summary>
    /// The property is expression-bodied, so it builds a new list and new contracts on each read.
    /// Both inbound capabilities share the same GmailInboundSettings list.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new()
        {
            // This trigger takes no input. Its executor passes the resolved trigger payload
            // through unchanged, so email and totalMatched describe that payload rather than
            // anything built here.
            CapabilityId = "emailReceived",
            DisplayName = "Gmail Received",
            Icon = "📬",
            Category = "trigger",
            CapabilityType = CapabilityType.Trigger,
            SecurityLevel = SecurityLevel.Integration,
            CloudCompatible = true,
            HasInput = false,
            HasOutput = true,
            Description = "Triggers when a new Gmail message matches your filters.",
            Settings = GmailInboundSettings.All,
            OutputsSchema = new Dictionary<string, object?>
            {
                ["email"] = "object",
                ["totalMatched"] = "number"
            }
        },
        new()
        {
            CapabilityId = "readEmails",
            DisplayName = "Read Gmail",
            Icon = "📥",
            Category = "integration",
            CapabilityType = CapabilityType.Transform,
            SecurityLevel = SecurityLevel.Integration,
            CloudCompatible = true,
            Description = "Reads Gmail messages from a folder.",
            Settings = GmailInboundSettings.All,
            OutputsSchema = new Dictionary<string, object?>
            {
                ["totalMatched"] = "number",
                ["emails"] = "array"
            }
        }
    ];
}

public sealed class GmailOutboundConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// This must equal the ConnectorId of GmailOutboundSendEmailExecutor.
    /// </summary>
    public override string ConnectorId => "gmailOutbound";
    public override string DisplayName => "Gmail Outbound";
    public override string Icon => "📤";
    public override string Color => "#ea4335";
    public override string Description => "Send email via Gmail SMTP with configurable priority.";
    public override bool SupportsCloudExecution => true;

    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new()
        {
            // The ok and messageId outputs match the object the send executor returns, both after
            // a real send and in a dry run.
            CapabilityId = "sendEmail",
            DisplayName = "Send Gmail",
            Icon = "📤",
            Category = "integration",
            CapabilityType = CapabilityType.Transform,
            SecurityLevel = SecurityLevel.Integration,
            CloudCompatible = true,
            Description = "Sends email through Gmail SMTP (smtp.gmail.com).",
            Settings = GmailOutboundSettings.All,
            OutputsSchema = new Dictionary<string, object?>
            {
                ["ok"] = "boolean",
                ["messageId"] = "string"
            }
        }
    ];
}
