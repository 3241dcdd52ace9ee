/*
 * Declares the hospitalitySensor connector's display metadata and four read-only capabilities for
 * door, motion, smoke and water-leak state. Every capability carries the same three settings: a
 * protocol select defaulting to zigbee, a required sensor address and an optional display name.
 * Each one points its OutputsSchema at one of the static dictionaries below. GetDoorStateExecutor
 * reads these setting names and returns the fields listed in DoorOutputs, plus dryRun in dry-run
 * mode, so renaming either side breaks the other.
 */
using System.Collections.Generic;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Hospitality;

public sealed class HospitalitySensorConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// Same string as GetDoorStateExecutor.ConnectorId; keep them identical.
    /// </summary>
    public override string ConnectorId => "hospitalitySensor";
    public override string DisplayName => "Hospitality Sensors";
    public override string Icon => "📡";
    public override string Color => "#059669";
    /// <summary>
    /// The read-only claim matches every contract below, each of which sets IsSideEffectFree and
    /// SecurityLevel LowRisk.
    /// </summary>
    public override string Description =>
        "Read state from hospitality sensors — door/window contacts, motion detectors, smoke alarms, and water leak sensors. " +
        "All capabilities are read-only and side-effect free.";

    /// <summary>
    /// Values are descriptive strings, not typed schemas: each reads as type, then meaning. A "|
    /// null" marks fields that can be empty, as lastChanged and battery are when the sensor reply
    /// lacks last_seen or battery.
    /// </summary>
    private static readonly Dictionary<string, object?> DoorOutputs = new()
    {
        ["open"] = "boolean — true if the door/window is open",
        ["sensorId"] = "string — sensor identifier",
        ["lastChanged"] = "string | null — ISO 8601 timestamp of last state change",
        ["battery"] = "number | null — battery percentage 0-100",
        ["ok"] = "boolean — true if state was read",
    };

    /// <summary>
    /// Motion reports both motionDetected and a nullable occupancy flag, so consumers must handle
    /// occupancy being null even when motionDetected is set.
    /// </summary>
    private static readonly Dictionary<string, object?> MotionOutputs = new()
    {
        ["motionDetected"] = "boolean — true if motion is currently detected",
        ["sensorId"] = "string — sensor identifier",
        ["lastMotion"] = "string | null — ISO 8601 timestamp of last motion event",
        ["occupancy"] = "boolean | null — true if room appears occupied (sustained motion)",
        ["battery"] = "number | null — battery percentage 0-100",
        ["ok"] = "boolean — true if state was read",
    };

    /// <summary>
    /// Smoke output has no timestamp field and keeps detection separate from an active alarm, so
    /// the two booleans can differ.
    /// </summary>
    private static readonly Dictionary<string, object?> SmokeOutputs = new()
    {
        ["smokeDetected"] = "boolean — true if smoke is detected",
        ["alarmActive"] = "boolean — true if alarm is sounding",
        ["sensorId"] = "string — sensor identifier",
        ["battery"] = "number | null — battery percentage 0-100",
        ["ok"] = "boolean — true if state was read",
    };

    /// <summary>
    /// lastDetected is described as the time of first detection, not the most recent change as
    /// lastChanged is for doors.
    /// </summary>
    private static readonly Dictionary<string, object?> WaterLeakOutputs = new()
    {
        ["leakDetected"] = "boolean — true if water leak is detected",
        ["sensorId"] = "string — sensor identifier",
        ["lastDetected"] = "string | null — ISO 8601 timestamp of first detection",
        ["battery"] = "number | null — battery percentage 0-100",
        ["ok"] = "boolean — true if state was read",
    };

    /// <summary>
    /// The property is expression-bodied, so each read builds a new list and new contracts, while
    /// the four output dictionaries are the same static instances in every list.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new CapabilityContract
        {
            // Must match GetDoorStateExecutor.CapabilityId; the other three IDs are declared here
            // together with their settings and outputs.
            CapabilityId = "getDoorState",
            DisplayName = "Get Door/Window State",
            Icon = "🚪",
            Color = "#059669",
            Category = "hospitality",
            CapabilityType = CapabilityType.Device,
            SecurityLevel = SecurityLevel.LowRisk,
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = true,
            Description = "Reads the open/closed state of a door or window contact sensor.",
            SupportedCapabilities = ["open_close", "read_sensor"],
            Settings =
            [
                new SettingDefinition
                {
                    // These option values are the exact strings GetDoorStateExecutor switches on.
                    // A value added here without a matching case there falls into its default
                    // branch and is treated as a plain HTTP address. The zigbee default also
                    // matches the executor's fallback when the setting is absent.
                    Name = "protocol", Label = "Protocol", Type = "select", DefaultValue = "zigbee",
                    Options = [new SettingOption { Value = "zigbee", Label = "ZigBee" }, new SettingOption { Value = "mqtt", Label = "MQTT" }, new SettingOption { Value = "http", Label = "HTTP" }]
                },
                new SettingDefinition { Name = "sensorAddress", Label = "Sensor Address / Topic", Type = "text", Required = true, Placeholder = "ZigBee IEEE or MQTT topic" },
                new SettingDefinition { Name = "sensorId", Label = "Sensor Display Name", Type = "text", Placeholder = "Front Door, Window Bedroom 1" }
            ],
            OutputsSchema = DoorOutputs
        },
        new CapabilityContract
        {
            CapabilityId = "getMotionState",
            DisplayName = "Get Motion State",
            Icon = "🏃",
            Color = "#0891b2",
            Category = "hospitality",
            CapabilityType = CapabilityType.Device,
            SecurityLevel = SecurityLevel.LowRisk,
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = true,
            Description = "Checks if a motion / PIR sensor currently detects motion or room occupancy.",
            SupportedCapabilities = ["motion_detect", "read_sensor"],
            Settings =
            [
                new SettingDefinition
                {
                    // This is the same settings block as getDoorState, repeated for each
                    // capability, so a protocol change must be made in all four copies.
                    Name = "protocol", Label = "Protocol", Type = "select", DefaultValue = "zigbee",
                    Options = [new SettingOption { Value = "zigbee", Label = "ZigBee" }, new SettingOption { Value = "mqtt", Label = "MQTT" }, new SettingOption { Value = "http", Label = "HTTP" }]
                },
                new SettingDefinition { Name = "sensorAddress", Label = "Sensor Address / Topic", Type = "text", Required = true },
                new SettingDefinition { Name = "sensorId", Label = "Sensor Display Name", Type = "text" }
            ],
            OutputsSchema = MotionOutputs
        },
        new CapabilityContract
        {
            CapabilityId = "getSmokeAlarm",
            DisplayName = "Get Smoke Alarm State",
            Icon = "🔥",
            Color = "#dc2626",
            Category = "hospitality",
            CapabilityType = CapabilityType.Device,
            SecurityLevel = SecurityLevel.LowRisk,
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = true,
            Description = "Reads the state of a smoke or fire alarm sensor.",
            SupportedCapabilities = ["read_sensor"],
            Settings =
            [
                new SettingDefinition
                {
                    // Smoke uses the identical three settings; only the contract fields and
                    // OutputsSchema differ from the others.
                    Name = "protocol", Label = "Protocol", Type = "select", DefaultValue = "zigbee",
                    Options = [new SettingOption { Value = "zigbee", Label = "ZigBee" }, new SettingOption { Value = "mqtt", Label = "MQTT" }, new SettingOption { Value = "http", Label = "HTTP" }]
                },
                new SettingDefinition { Name = "sensorAddress", Label = "Sensor Address / Topic", Type = "text", Required = true },
                new SettingDefinition { Name = "sensorId", Label = "Sensor Display Name", Type = "text" }
            ],
            OutputsSchema = SmokeOutputs
        },
        new CapabilityContract
        {
            CapabilityId = "getWaterLeak",
            DisplayName = "Get Water Leak State",
            Icon = "💧",
            Color = "#0284c7",
            Category = "hospitality",
            CapabilityType = CapabilityType.Device,
            SecurityLevel = SecurityLevel.LowRisk,
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = true,
            Description = "Reads the state of a water leak detection sensor.",
            SupportedCapabilities = ["read_sensor"],
            Settings =
            [
                new SettingDefinition
                {
                    // Last of the four repeated protocol blocks; keep its options in line with the
                    // executor's switch.
                    Name = "protocol", Label = "Protocol", Type = "select", DefaultValue = "zigbee",
                    Options = [new SettingOption { Value = "zigbee", Label = "ZigBee" }, new SettingOption { Value = "mqtt", Label = "MQTT" }, new SettingOption { Value = "http", Label = "HTTP" }]
                },
                new SettingDefinition { Name = "sensorAddress", Label = "Sensor Address / Topic", Type = "text", Required = true },
                new SettingDefinition { Name = "sensorId", Label = "Sensor Display Name", Type = "text" }
            ],
            OutputsSchema = WaterLeakOutputs
        }
    ];
}
