/*
 * Lists the outbound connector's setting fields: the SMTP connection fields alone for the
 * connection test, and the same fields followed by the shared send-operation fields for sendEmail.
 */
#nullable enable
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connectors.Generic
{
    /// <summary>Connection fields for outbound SMTP transport.</summary>
    internal static class GenericOutboundSettings
    {
        /// <summary>
        /// The defaults select STARTTLS on port 587 with SSL on connect off. Turning SSL on connect
        /// on also calls for port 465, as its label says.
        /// </summary>
        public static SettingDefinition[] Connection =>
        [
            new() { Name = "smtpHost",        Label = "SMTP host",  Type = "text",   Required = true },
            new() { Name = "smtpPort",        Label = "SMTP port",  Type = "number", DefaultValue = "587" },
            new() { Name = "username",        Label = "Username",   Type = "text",   Required = true },
            new() { Name = "password",        Label = "Password",   Type = "text",   Required = true, IsSecret = true },
            new() { Name = "smtpUseSsl",      Label = "SSL on connect (port 465)", Type = "toggle", DefaultValue = "false" },
            new() { Name = "smtpUseStartTls", Label = "STARTTLS (port 587)",       Type = "toggle", DefaultValue = "true" }
        ];

        /// <summary>
        /// Connection fields come first, then the send fields, and a new array is built on each
        /// access.
        /// </summary>
        public static SettingDefinition[] All =>
            [.. Connection, .. EmailCapabilitySettings.SendOperation];
    }
}
