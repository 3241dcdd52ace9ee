/*
 * Lists the setting fields the inbound connector shows. The connection fields alone are used by
 * the test capability. Those same fields followed by the shared read-operation fields are used by
 * the trigger and read capabilities. Both properties build new arrays on each access.
 */
#nullable enable
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connectors.Generic
{
    /// <summary>Inbound-only settings for the generic inbound connector.</summary>
    internal static class GenericInboundSettings
    {
        public static SettingDefinition[] Connection =>
        [
            new()
            {
                // Stored values are the enum member names taken through nameof, so they follow
                // EmailInboundProtocol if its members are renamed. Imap is the default.
                Name = "readProtocol",
                Label = "Protocol",
                Type = "select",
                DefaultValue = nameof(EmailInboundProtocol.Imap),
                Options =
                [
                    new() { Value = nameof(EmailInboundProtocol.Imap), Label = "IMAP" },
                    new() { Value = nameof(EmailInboundProtocol.Pop3), Label = "POP3" }
                ]
            },
            new() { Name = "readHost",    Label = "Inbound host",  Type = "text",    Required = true },
            new() { Name = "readPort",    Label = "Inbound port",  Type = "number",  DefaultValue = "993" },
            new() { Name = "username",    Label = "Username",      Type = "text",    Required = true },
            new() { Name = "password",    Label = "Password",      Type = "text",    Required = true, IsSecret = true },
            new() { Name = "readUseSsl",  Label = "Use SSL/TLS",   Type = "toggle",  DefaultValue = "true" }
        ];

        /// <summary>
        /// Spreads Connection first and then the read fields, so the connection fields keep their
        /// order at the top.
        /// </summary>
        public static SettingDefinition[] All =>
            [.. Connection, .. EmailCapabilitySettings.ReadOperation];
    }
}
