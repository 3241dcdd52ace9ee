/*
 * Describes the CAN bus connector to the host: its identity, its appearance, and seven
 * capabilities. These are a frame-received trigger, send, receive, encode, decode, and two
 * discovery actions. Each capability takes its setting list from CanBusCapabilitySettings and
 * declares its outputs as a map from name to descriptive text rather than as a typed schema.
 * Security levels follow each capability's effect: the trigger, send and receive use
 * DeviceControl, while the transforms and both discovery actions use ReadOnly.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connectors.CanBus;

/// <summary>
/// The overrides shown here hold no fields of their own; each one returns a fixed value.
/// </summary>
public sealed class CanBusConnectorDefinition : DeviceConnectorDefinition
{
    public override string ConnectorId => "canBus";
    public override string DisplayName => "CAN Bus";
    public override string Icon => "🚌";
    public override string Color => "#4ade80";
    public override string Description => "Send, receive, encode, decode, and discover CAN frames via SocketCAN (Linux) or simulation.";
    /// <summary>
    /// This connector-level flag is false even though encode and decode set CloudCompatible to
    /// true. How the two flags combine is not decided in this class.
    /// </summary>
    public override bool SupportsCloudExecution => false;
    /// <summary>
    /// The property is expression-bodied, so each read builds a fresh array of seven contracts and
    /// calls the settings methods again. Only the trigger, receive and decode list
    /// SupportedProtocols and SupportedCapabilities, and each of them names canbus, read_sensor and
    /// telemetry_stream. IsSideEffectFree is set on encode, decode and both discovery actions.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new CapabilityContract
        {
            // This is the only TriggerOnly capability, and the only one that sets HasInput and
            // HasOutput. Its outputs describe one frame: the ID as a number and as hex text, plus
            // an ISO timestamp string.
            CapabilityId = "messageReceived",
            DisplayName = "CAN Message Received",
            Icon = "📡",
            Category = "trigger",
            CapabilityType = CapabilityType.TriggerOnly,
            SecurityLevel = SecurityLevel.DeviceControl,
            CloudCompatible = false,
            HasInput = false,
            HasOutput = true,
            Description = "Starts a workflow when a CAN frame is received on the configured interface.",
        SupportedProtocols = ["canbus"],
        SupportedCapabilities = ["telemetry_stream", "read_sensor"],
        Settings = CanBusCapabilitySettings.ListenSettings(),
        OutputsSchema = new Dictionary<string, object>
        {
            ["id"] = "number — CAN identifier",
            ["idHex"] = "string — CAN ID hex",
            ["dataHex"] = "string — payload hex",
            ["length"] = "number — payload length",
            ["timestamp"] = "string — ISO timestamp",
            ["isExtended"] = "boolean",
            ["isRemote"] = "boolean",
            ["interfaceName"] = "string"
        }
    },
    new CapabilityContract
    {
        CapabilityId = "send",
            DisplayName = "CAN Send",
            Icon = "📤",
            Category = "integration",
            CapabilityType = CapabilityType.ActionOnly,
            SecurityLevel = SecurityLevel.DeviceControl,
            CloudCompatible = false,
            Description = "Transmits a CAN frame on the configured interface.",
            Settings = CanBusCapabilitySettings.SendSettings(),
            OutputsSchema = new Dictionary<string, object> { ["ok"] = "boolean", ["id"] = "number", ["dataHex"] = "string" }
        },
        new CapabilityContract
        {
            CapabilityId = "receive",
            DisplayName = "CAN Receive",
            Icon = "📥",
            Category = "integration",
            CapabilityType = CapabilityType.ActionOnly,
            SecurityLevel = SecurityLevel.DeviceControl,
            CloudCompatible = false,
            Description = "Waits for a single CAN frame with timeout.",
        SupportedProtocols = ["canbus"],
        SupportedCapabilities = ["read_sensor", "telemetry_stream"],
        Settings = CanBusCapabilitySettings.ReceiveSettings(),
        OutputsSchema = new Dictionary<string, object> { ["ok"] = "boolean", ["id"] = "number", ["dataHex"] = "string", ["error"] = "string" }
    },
    new CapabilityContract
    {
        CapabilityId = "encode",
            DisplayName = "CAN Encode",
            Icon = "🔢",
            Category = "transform",
            CapabilityType = CapabilityType.TransformOnly,
            SecurityLevel = SecurityLevel.ReadOnly,
            CloudCompatible = true,
            IsSideEffectFree = true,
            Description = "Encodes signal values into a CAN payload hex string.",
            Settings = CanBusCapabilitySettings.EncodeSettings(),
            OutputsSchema = new Dictionary<string, object> { ["dataHex"] = "string" }
        },
        new CapabilityContract
        {
            CapabilityId = "decode",
            DisplayName = "CAN Decode",
            Icon = "🔍",
            Category = "transform",
            CapabilityType = CapabilityType.TransformOnly,
            SecurityLevel = SecurityLevel.ReadOnly,
            CloudCompatible = true,
            IsSideEffectFree = true,
            Description = "Decodes a CAN payload hex string into signal values.",
        SupportedProtocols = ["canbus"],
        SupportedCapabilities = ["read_sensor", "telemetry_stream"],
        Settings = CanBusCapabilitySettings.DecodeSettings(),
        OutputsSchema = new Dictionary<string, object> { ["values"] = "object — decoded signals" }
    },
    new CapabilityContract
    {
        CapabilityId = "discoverInterfaces",
            DisplayName = "Discover CAN Interfaces",
            Icon = "🔌",
            Category = "integration",
            CapabilityType = CapabilityType.ActionOnly,
            SecurityLevel = SecurityLevel.ReadOnly,
            CloudCompatible = false,
            IsSideEffectFree = true,
            Description = "Lists available SocketCAN interfaces.",
            Settings = CanBusCapabilitySettings.DiscoverInterfaceSettings(),
            OutputsSchema = new Dictionary<string, object> { ["interfaces"] = "array" }
        },
        new CapabilityContract
        {
            CapabilityId = "discoverDevices",
            DisplayName = "Discover CAN Devices",
            Icon = "🛰️",
            Category = "integration",
            CapabilityType = CapabilityType.ActionOnly,
            SecurityLevel = SecurityLevel.ReadOnly,
            CloudCompatible = false,
            IsSideEffectFree = true,
            Description = "Passive discovery of CAN IDs observed on the bus.",
            Settings = CanBusCapabilitySettings.DiscoverDeviceSettings(),
            OutputsSchema = new Dictionary<string, object> { ["devices"] = "array" }
        }
    ];
}
