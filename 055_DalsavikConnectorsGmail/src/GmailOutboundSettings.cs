/*
 * Holds the setting list for the outbound send capability: Gmail credentials, the SMTP host, and
 * then the shared send-operation settings spread in.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connectors.Gmail;

internal static class GmailOutboundSettings
{
    /// <summary>
    /// Each access builds a new array. smtpHost is the name the send executor reads for its host
    /// override, and appPassword is marked secret.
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
            new SettingDefinition { Name = "smtpHost", Label = "SMTP host", Type = "text", DefaultValue = "smtp.gmail.com" },
            .. EmailCapabilitySettings.SendOperation
        ];
}
