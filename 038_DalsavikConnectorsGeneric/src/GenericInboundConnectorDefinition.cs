/*
 * Declares the inbound-only email connector to the platform: its identity, display metadata and
 * the three capabilities it offers. Each capability pairs ConnectorId "genericInbound" with a
 * CapabilityId that is also returned by one of the inbound executors, which is how a capability
 * lines up with its executor. The trigger and read capabilities take the full setting list. The
 * connection test takes only the connection fields.
 */
#nullable enable
using System.Collections.Generic;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connectors.Generic
{
    /// <summary>Generic inbound-only email connector (any IMAP or POP3 server).</summary>
    public sealed class GenericInboundConnectorDefinition : DeviceConnectorDefinition
    {
        /// <summary>
        /// The same string is returned by the three genericInbound executors, so a rename has to be
        /// made in all four places.
        /// </summary>
        public override string ConnectorId   => "genericInbound";
        public override string DisplayName   => "Generic Email Inbound";
        public override string Icon          => "📥";
        public override string Color         => "#64748b";
        public override string Description   =>
            "Read email from any IMAP or POP3 server — folder, keywords, priority.";
        public override bool SupportsCloudExecution => true;

        /// <summary>
        /// Expression-bodied property, so each read builds a fresh list and fresh output
        /// dictionaries, and changes one caller makes to a returned dictionary are not seen by
        /// another.
        /// </summary>
        public override IReadOnlyList<CapabilityContract> Capabilities =>
        [
            new()
            {
                // The trigger takes no input and outputs one matched email plus totalMatched.
                // readEmails lists totalMatched with an emails array instead. testConnection is
                // marked side-effect free and outputs readOk and readProtocol, the same keys its
                // executor returns on success.
                CapabilityId = "emailReceived",
                DisplayName  = "Email Received",
                Icon         = "📬",
                Category     = "trigger",
                CapabilityType = CapabilityType.Trigger,
                SecurityLevel = SecurityLevel.Trusted,
                CloudCompatible = true,
                HasInput  = false,
                HasOutput = true,
                Settings = GenericInboundSettings.All,
                OutputsSchema = new Dictionary<string, object?>
                {
                    ["email"]        = "object",
                    ["totalMatched"] = "number"
                }
            },
            new()
            {
                CapabilityId = "readEmails",
                DisplayName  = "Read Emails",
                Icon         = "📥",
                Category     = "integration",
                CapabilityType = CapabilityType.Integration,
                SecurityLevel = SecurityLevel.Trusted,
                CloudCompatible = true,
                Settings = GenericInboundSettings.All,
                OutputsSchema = new Dictionary<string, object?>
                {
                    ["totalMatched"] = "number",
                    ["emails"]       = "array"
                }
            },
            new()
            {
                CapabilityId = "testConnection",
                DisplayName  = "Test Inbound Connection",
                Icon         = "🔌",
                Category     = "integration",
                CapabilityType = CapabilityType.Integration,
                SecurityLevel = SecurityLevel.Trusted,
                CloudCompatible = true,
                IsSideEffectFree = true,
                Settings = GenericInboundSettings.Connection,
                OutputsSchema = new Dictionary<string, object?>
                {
                    ["readOk"]       = "boolean",
                    ["readProtocol"] = "string"
                }
            }
        ];
    }
}
