/*
 * Declares the outbound-only email connector: its identity, display metadata and two capabilities,
 * sendEmail and testConnection. sendEmail takes the connection fields plus the shared
 * send-operation fields and lists ok and messageId, the keys GenericOutboundSendEmailExecutor
 * returns. testConnection takes only the connection fields, is marked side-effect free and lists
 * smtpOk.
 */
#nullable enable
using System.Collections.Generic;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connectors.Generic
{
    /// <summary>Generic outbound-only email connector (any SMTP server).</summary>
    public sealed class GenericOutboundConnectorDefinition : DeviceConnectorDefinition
    {
        /// <summary>
        /// Same string as GenericOutboundSendEmailExecutor.ConnectorId, so a rename has to be made
        /// in both.
        /// </summary>
        public override string ConnectorId   => "genericOutbound";
        public override string DisplayName   => "Generic Email Outbound";
        public override string Icon          => "📤";
        public override string Color         => "#64748b";
        public override string Description   =>
            "Send email via any SMTP server with configurable priority.";
        public override bool SupportsCloudExecution => true;

        /// <summary>
        /// A new list and new dictionaries are created on every read of this property, so no
        /// instance is shared between callers.
        /// </summary>
        public override IReadOnlyList<CapabilityContract> Capabilities =>
        [
            new()
            {
                // testConnection below reuses the id of the inbound connector's test capability,
                // so the two are told apart only by their ConnectorId.
                CapabilityId = "sendEmail",
                DisplayName  = "Send Email",
                Icon         = "📤",
                Category     = "integration",
                CapabilityType = CapabilityType.Integration,
                SecurityLevel = SecurityLevel.Trusted,
                CloudCompatible = true,
                Settings = GenericOutboundSettings.All,
                OutputsSchema = new Dictionary<string, object?>
                {
                    ["ok"]        = "boolean",
                    ["messageId"] = "string"
                }
            },
            new()
            {
                CapabilityId = "testConnection",
                DisplayName  = "Test SMTP Connection",
                Icon         = "🔌",
                Category     = "integration",
                CapabilityType = CapabilityType.Integration,
                SecurityLevel = SecurityLevel.Trusted,
                CloudCompatible = true,
                IsSideEffectFree = true,
                Settings = GenericOutboundSettings.Connection,
                OutputsSchema = new Dictionary<string, object?>
                {
                    ["smtpOk"] = "boolean"
                }
            }
        ];
    }
}
