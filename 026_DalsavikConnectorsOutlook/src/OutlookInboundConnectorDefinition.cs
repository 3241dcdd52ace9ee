/*
 * Declares the inbound Outlook connector: a polling trigger and a workflow action, both reading
 * mail and both built on the same settings list. The settings let a node choose Graph or IMAP and
 * hold credentials for both paths. The shared read-operation settings from EmailCapabilitySettings
 * are appended at the end.
 */
using System.Collections.Generic;
using System.Linq;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connectors.Outlook;

public sealed class OutlookInboundConnectorDefinition : DeviceConnectorDefinition
{
    public override string ConnectorId => "outlookInbound";
    public override string DisplayName => "Outlook Inbound";
    public override string Icon => "📥";
    public override string Color => "#0078d4";
    public override string Description => "Read Outlook / Microsoft 365 mail via Graph or IMAP.";
    public override bool SupportsCloudExecution => true;

    /// <summary>
    /// Expression-bodied, so each read builds fresh contract objects and callers never share
    /// instances.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new()
        {
            // As a polling source it takes no input and emits a single email plus the match count,
            // whereas readEmails emits the whole array.
            CapabilityId = "emailReceived",
            DisplayName = "Outlook Email Received",
            Icon = "📬",
            Category = "trigger",
            CapabilityType = CapabilityType.PollingSource,
            SecurityLevel = SecurityLevel.Host,
            CloudCompatible = true,
            HasInput = false,
            HasOutput = true,
            Settings = OutlookInboundSettings.All,
            OutputsSchema = new Dictionary<string, object>
            {
                ["email"] = "object",
                ["totalMatched"] = "number"
            }
        },
        new()
        {
            CapabilityId = "readEmails",
            DisplayName = "Read Outlook Mail",
            Icon = "📥",
            Category = "integration",
            CapabilityType = CapabilityType.WorkflowAction,
            SecurityLevel = SecurityLevel.Host,
            CloudCompatible = true,
            Settings = OutlookInboundSettings.All,
            OutputsSchema = new Dictionary<string, object>
            {
                ["totalMatched"] = "number",
                ["emails"] = "array"
            }
        }
    ];
}

internal static class OutlookInboundSettings
{
    /// <summary>
    /// Built anew on each access, so a caller that changes a definition does not affect other
    /// callers. tenantId, clientId and clientSecret are not marked Required here, yet the Graph
    /// path in OutlookInboundReadEmailsExecutor requires them, just as the IMAP path requires
    /// password.
    /// </summary>
    public static SettingDefinition[] All =>
    [
        new()
        {
            // The Graph default matches the fallback the read executor passes when it looks up
            // readMethod.
            Name = "readMethod",
            Label = "Read method",
            Type = "select",
            DefaultValue = "Graph",
            Options = new List<SettingOption>
            {
                new() { Value = "Graph", Label = "Microsoft Graph (recommended)" },
                new() { Value = "Imap", Label = "IMAP" }
            }
        },
        new() { Name = "mailboxUser", Label = "Mailbox (email or UPN)", Type = "text", Required = true },
        new() { Name = "tenantId", Label = "Azure tenant ID (Graph)", Type = "text" },
        new() { Name = "clientId", Label = "App client ID (Graph)", Type = "text" },
        new() { Name = "clientSecret", Label = "App client secret (Graph)", Type = "text", IsSecret = true },
        new() { Name = "imapHost", Label = "IMAP host", Type = "text", DefaultValue = "outlook.office365.com" },
        new() { Name = "graphBaseUrl", Label = "Graph base URL", Type = "text", DefaultValue = "https://graph.microsoft.com" },
        new() { Name = "loginBaseUrl", Label = "Login base URL", Type = "text", DefaultValue = "https://login.microsoftonline.com" },
        new() { Name = "password", Label = "Password / app password (IMAP)", Type = "text", IsSecret = true },
        .. EmailCapabilitySettings.ReadOperation
    ];
}
