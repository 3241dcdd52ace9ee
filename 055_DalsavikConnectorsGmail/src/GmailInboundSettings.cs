/*
 * Holds the setting list for both inbound capabilities: Gmail credentials, the IMAP host, and then
 * the shared read-operation settings spread in.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connectors.Gmail;

internal static class GmailInboundSettings
{
    /// <summary>
    /// Each access builds a new array. The name imapHost here matches the name the read executor
    /// looks up for its host override.
    /// </summary>
    public static SettingDefinition[] All =>
        [
            new SettingDefinition
            {
                Name = "username",
                Label = "Gmail address",
                Type = "text",
                Required = true
            },
            new SettingDefinition
            {
                Name = "appPassword",
                Label = "App password",
                Type = "text",
                Required = true,
                IsSecret = true
            },
            new SettingDefinition { Name = "imapHost", Label = "IMAP host", Type = "text", DefaultValue = "imap.gmail.com" },
            .. EmailCapabilitySettings.ReadOperation
        ];
}
