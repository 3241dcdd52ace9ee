/*
 * Declares the outbound Outlook connector with a single sendEmail workflow action whose output
 * reports success and a message ID. Its settings let a node choose Graph or SMTP and hold
 * credentials for both methods. The shared send-operation settings from EmailCapabilitySettings
 * are appended at the end.
 */
using System.Collections.Generic;
using System.Linq;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connectors.Outlook;

public sealed class OutlookOutboundConnectorDefinition : DeviceConnectorDefinition
{
    public override string ConnectorId => "outlookOutbound";
    public override string DisplayName => "Outlook Outbound";
    public override string Icon => "📤";
    public override string Color => "#0078d4";
    public override string Description => "Send Outlook / Microsoft 365 mail via Graph or SMTP.";
    public override bool SupportsCloudExecution => true;

    /// <summary>
    /// Built anew on each read, like the settings array it references.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new()
        {
            CapabilityId = "sendEmail",
            DisplayName = "Send Outlook Mail",
            Icon = "📤",
            Category = "integration",
            CapabilityType = CapabilityType.WorkflowAction,
            SecurityLevel = SecurityLevel.Host,
            CloudCompatible = true,
            Settings = OutlookOutboundSettings.All,
            OutputsSchema = new Dictionary<string, object>
            {
                ["ok"] = "boolean",
                ["messageId"] = "string"
            }
        }
    ];
}

internal static class OutlookOutboundSettings
{
    /// <summary>
    /// tenantId, clientId and clientSecret are not marked Required; they belong to the Graph
    /// method, as password belongs to SMTP. mailboxUser is required whatever the method.
    /// </summary>
    public static SettingDefinition[] All =>
    [
        new()
        {
            // Graph is the default, mirroring readMethod on the inbound connector, which offers
            // IMAP where this setting offers SMTP.
            Name = "sendMethod",
            Label = "Send method",
            Type = "select",
            DefaultValue = "Graph",
            Options = new List<SettingOption>
            {
                new() { Value = "Graph", Label = "Microsoft Graph (recommended)" },
                new() { Value = "Smtp", Label = "SMTP" }
            }
        },
        new() { Name = "mailboxUser", Label = "Mailbox (email or UPN)", Type = "text", Required = true },
        new() { Name = "tenantId", Label = "Azure tenant ID (Graph)", Type = "text" },
        new() { Name = "clientId", Label = "App client ID (Graph)", Type = "text" },
        new() { Name = "clientSecret", Label = "App client secret (Graph)", Type = "text", IsSecret = true },
        new() { Name = "smtpHost", Label = "SMTP host", Type = "text", DefaultValue = "smtp.office365.com" },
        new() { Name = "graphBaseUrl", Label = "Graph base URL", Type = "text", DefaultValue = "https://graph.microsoft.com" },
        new() { Name = "loginBaseUrl", Label = "Login base URL", Type = "text", DefaultValue = "https://login.microsoftonline.com" },
        new() { Name = "password", Label = "Password / app password (SMTP)", Type = "text", IsSecret = true },
        .. EmailCapabilitySettings.SendOperation
    ];
}
