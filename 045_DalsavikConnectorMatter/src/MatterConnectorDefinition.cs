/*
 * Declares the Matter connector's identity and three capability contracts: discoverDevices,
 * sendRaw and receiveRaw, each listing the settings a workflow node exposes. The setting names and
 * string default values here are the keys the Matter executors read through MatterExecutorHelpers.
 * Those executors hard-code the same numbers as fallbacks for when a value is missing or not an
 * integer, so a renamed setting or a changed default has to be changed on both sides.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Matter;

/// <summary>
/// Every member is an override that returns a constant, so the class holds no state.
/// </summary>
public sealed class MatterConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// This is the same connector id the executors return, and the capability ids below likewise
    /// equal their CapabilityId values.
    /// </summary>
    public override string ConnectorId => "matter";
    public override string DisplayName => "Matter";
    public override string Icon => "🧩";
    public override string Color => "#2563eb";

    public override string Description =>
        "Discover and communicate with Matter devices using mDNS/Thread discovery and UDP transport primitives.";

    /// <summary>
    /// The property is expression-bodied, so each read builds a fresh list. discoverDevices and
    /// receiveRaw are Public, while sendRaw, which transmits caller-supplied bytes, is
    /// Authenticated. The receiveRaw defaults, listenPort 5540 and timeoutMs 2000, mirror the
    /// receive executor's fallbacks. timeoutMs appears in two capabilities with different defaults.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new()
        {
            // Only this capability declares OutputsSchema, and its count and devices keys match
            // the object the discovery executor returns. In that executor a non-blank otbrBaseUrl
            // turns Thread discovery on even when enableThreadDiscovery is false, and join
            // addresses that don't parse are dropped.
            CapabilityId = "discoverDevices",
            DisplayName = "Matter Discover Devices",
            Icon = "🔎",
            Color = "#2563eb",
            Category = "action",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.Public,
            HasInput = true,
            HasOutput = true,
            Description = "Runs Matter DNS-SD discovery and returns discovered endpoints.",
            SupportedCapabilities = ["read_sensor"],
            Settings =
            [
                new() { Name = "mdnsMulticastAddress", Label = "mDNS Multicast Address", Type = "text", DefaultValue = "224.0.0.251", Required = true },
                new() { Name = "mdnsPort", Label = "mDNS Port", Type = "number", DefaultValue = "5353", Required = true },
                new() { Name = "timeoutMs", Label = "Discovery Timeout (ms)", Type = "number", DefaultValue = "5000" },
                new() { Name = "multicastJoinAddresses", Label = "Join Multicast Addresses (comma-separated)", Type = "text", Placeholder = "224.0.0.251, ff02::fb" },
                new() { Name = "serviceQueries", Label = "Service Queries (comma-separated)", Type = "text", Placeholder = "_matterc._udp.local, _matter._tcp.local" },
                new() { Name = "enableThreadDiscovery", Label = "Enable Thread Discovery", Type = "toggle", DefaultValue = "false" },
                new() { Name = "otbrBaseUrl", Label = "OpenThread Border Router REST URL", Type = "text", Placeholder = "http://192.168.1.10:8081" }
            ],
            OutputsSchema = new Dictionary<string, object>
            {
                ["count"] = "number — discovered device count",
                ["devices"] = "array — discovered Matter devices with host/address/port/service metadata"
            }
        },
        new()
        {
            CapabilityId = "sendRaw",
            DisplayName = "Matter Send Raw UDP",
            Icon = "📤",
            Color = "#7c3aed",
            Category = "action",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.Authenticated,
            HasInput = true,
            HasOutput = true,
            Description = "Sends raw UDP payload (hex) to a Matter endpoint.",
            SupportedCapabilities = ["telemetry_stream"],
            Settings =
            [
                new() { Name = "address", Label = "Device Address", Type = "matter-endpoint", Required = true, Placeholder = "192.168.1.100" },
                new() { Name = "port", Label = "Device Port", Type = "number", DefaultValue = "5540", Required = true },
                new() { Name = "payloadHex", Label = "Payload Hex", Type = "textarea", Required = true, Placeholder = "153001..." }
            ]
        },
        new()
        {
            CapabilityId = "receiveRaw",
            DisplayName = "Matter Receive UDP",
            Icon = "📥",
            Color = "#16a34a",
            Category = "action",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.Public,
            HasInput = true,
            HasOutput = true,
            Description = "Listens on a UDP port for Matter packets for a bounded interval.",
            SupportedCapabilities = ["telemetry_stream"],
            Settings =
            [
                new() { Name = "listenPort", Label = "Listen Port", Type = "number", DefaultValue = "5540", Required = true },
                new() { Name = "timeoutMs", Label = "Receive Timeout (ms)", Type = "number", DefaultValue = "2000" }
            ]
        }
    ];
}
