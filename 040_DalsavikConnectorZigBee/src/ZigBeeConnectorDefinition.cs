/*
 * Describes the ZigBee connector to the rest of the platform as metadata only: an identity,
 * display attributes and three capability contracts. Each contract carries the settings form shown
 * to users and, for reading sensors, the shape of its output. Nothing here talks to a broker; the
 * executors read the same setting names from node settings at run time. Setting defaults are
 * strings, and the executors parse mqttPort and timeoutMs with int.TryParse, falling back to the
 * same 1883 and 5000 when a value is missing or not a number. The readSensor and deviceList ids
 * equal the CapabilityId of their executors.
 */
using Dalsavik.Core.Connectors;


namespace Dalsavik.Connector.ZigBee
{
    /// <summary>
    /// Only overrides members of DeviceConnectorDefinition and holds no state beyond the fixed
    /// values below, so every instance describes the same connector.
    /// </summary>
    public class ZigBeeConnectorDefinition : DeviceConnectorDefinition
    {
        /// <summary>
        /// Set once by an initializer, unlike the expression-bodied members below; the value equals
        /// the ConnectorId both executors return, so the string has to change in all three places
        /// together.
        /// </summary>
        public override string    ConnectorId { get; } = "zigbee";
        public override string    DisplayName => "ZigBee";
        public override string    Icon        => "⚡";
        /// <summary>
        /// A hex colour string for the connector; each capability also carries its own Color.
        /// </summary>
        public override string    Color       => "#f59e0b";
        public override string    Description => "Interact with ZigBee devices via Zigbee2MQTT.";

        /// <summary>
        /// Expression-bodied with a collection expression, so every read of Capabilities builds a
        /// fresh list of new contract objects; two reads never yield the same instances.
        /// </summary>
        public override IReadOnlyList<CapabilityContract> Capabilities =>
        [
            new CapabilityContract
            {
                // For readSensor, deviceName becomes the zigbee2mqtt topic the executor listens
                // on, and a blank valueField makes it return the whole payload. When valueField is
                // set, for example to temperature, the executor returns only device, field and
                // value. The OutputsSchema lists sensor keys such as temperature and battery,
                // which appear inside the returned payload only when the device's message contains
                // them.
                CapabilityId       = "readSensor",
                DisplayName        = "ZigBee Read Sensor",
                Icon               = "🌡",
                Color              = "#06b6d4",
                Category           = "action",
                CapabilityType     = CapabilityType.Action,
                SecurityLevel      = SecurityLevel.Low,
                HasInput           = true,
                HasOutput          = true,
                Description        = "Reads the latest sensor payload from a Zigbee2MQTT device.",
                SupportedCapabilities = ["read_sensor", "telemetry_stream"],
                Settings =
                [
                    new SettingDefinition { Name = "mqttHost",   Label = "MQTT Broker Host", Type = "text",     Required = true,  DefaultValue = "localhost" },
                    new SettingDefinition { Name = "mqttPort",   Label = "MQTT Port",        Type = "number",   DefaultValue = "1883" },
                    new SettingDefinition { Name = "mqttUser",   Label = "MQTT Username",    Type = "text" },
                    new SettingDefinition { Name = "mqttPass",   Label = "MQTT Password",    Type = "password", IsSecret = true },
                    new SettingDefinition { Name = "deviceName", Label = "ZigBee Device",    Type = "zigbee-device-select", Required = true, Placeholder = "Select a discovered device or type an address" },
                    new SettingDefinition { Name = "valueField", Label = "Field (empty = full payload)", Type = "text", Placeholder = "temperature" },
                    new SettingDefinition { Name = "timeoutMs",  Label = "Wait Timeout (ms)", Type = "number", DefaultValue = "5000" },
                ],
                OutputsSchema = new Dictionary<string, object?>
                {
                    ["temperature"]   = "number | null — temperature in °C (if sensor supports it)",
                    ["humidity"]      = "number | null — relative humidity 0–100 % (if sensor supports it)",
                    ["pressure"]      = "number | null — atmospheric pressure in hPa (if sensor supports it)",
                    ["illuminance"]   = "number | null — illuminance in lux (if sensor supports it)",
                    ["occupancy"]     = "boolean | null — presence detected (if sensor supports it)",
                    ["contact"]       = "boolean | null — contact/door sensor state (if sensor supports it)",
                    ["battery"]       = "number | null — battery level 0–100 %",
                    ["linkquality"]   = "number — Zigbee link quality 0–255",
                    ["state"]         = "string | null — generic state field (e.g. 'ON' / 'OFF')",
                },
            },
            new CapabilityContract
            {
                CapabilityId       = "sendCommand",
                DisplayName        = "ZigBee Send Command",
                Icon               = "📡",
                Color              = "#7c3aed",
                Category           = "action",
                CapabilityType     = CapabilityType.Action,
                SecurityLevel      = SecurityLevel.Medium,
                HasInput           = true,
                HasOutput          = true,
                Description        = "Sends a command to a ZigBee device via Zigbee2MQTT.",
                SupportedCapabilities = ["switch_on", "switch_off", "toggle", "set_brightness", "set_color_temp", "set_color"],
                Settings =
                [
                    new SettingDefinition
                    {
                        // mqttHost defaults to localhost, which MqttBrokerHostResolver treats as
                        // loopback, so the default never counts as an explicit choice. Tracing
                        // Resolve with mqttHost = localhost: if DefaultBridgeHost is broker-b and
                        // the device has no host, the result is broker-b; if DefaultBridgeHost is
                        // null, the non-empty node value itself, localhost, comes back. A
                        // non-loopback value such as broker-a is returned as is. This capability
                        // also offers a command preset defaulting to custom, a free-text JSON
                        // payload and a qos select defaulting to 1, and its SecurityLevel is
                        // Medium against Low for the two read capabilities.
                        Name     = "mqttHost",
                        Label    = "MQTT Broker Host",
                        Type     = "text",
                        Required = true,
                        DefaultValue = "localhost",
                    },
                    new SettingDefinition { Name = "mqttPort", Label = "MQTT Port",     Type = "number",   DefaultValue = "1883" },
                    new SettingDefinition { Name = "mqttUser", Label = "MQTT Username", Type = "text" },
                    new SettingDefinition { Name = "mqttPass", Label = "MQTT Password", Type = "password", IsSecret = true },
                    new SettingDefinition
                    {
                        Name        = "deviceName",
                        Label       = "ZigBee Device",
                        Type        = "zigbee-device-select",
                        Required    = true,
                        Placeholder = "Select a discovered device or type an address",
                    },
                    new SettingDefinition
                    {
                        Name         = "command",
                        Label        = "Command Preset",
                        Type         = "select",
                        DefaultValue = "custom",
                        Options      =
                        [
                            new SettingOption { Value = "on",      Label = "Turn ON"              },
                            new SettingOption { Value = "off",     Label = "Turn OFF"             },
                            new SettingOption { Value = "toggle",  Label = "Toggle"               },
                            new SettingOption { Value = "custom",  Label = "Custom JSON payload"  },
                        ],
                    },
                    new SettingDefinition
                    {
                        Name        = "payload",
                        Label       = "Custom JSON Payload",
                        Type        = "textarea",
                        Placeholder = "{\"brightness\": 200}",
                    },
                    new SettingDefinition
                    {
                        Name         = "qos",
                        Label        = "QoS Level",
                        Type         = "select",
                        DefaultValue = "1",
                        Options      =
                        [
                            new SettingOption { Value = "0", Label = "0 � At most once" },
                            new SettingOption { Value = "1", Label = "1 � At least once" },
                            new SettingOption { Value = "2", Label = "2 � Exactly once"  },
                        ],
                    },
                ],
            },
            new CapabilityContract
            {
                CapabilityId       = "deviceList",
                DisplayName        = "ZigBee List Devices",
                Icon               = "📋",
                Color              = "#16a34a",
                Category           = "action",
                CapabilityType     = CapabilityType.Action,
                SecurityLevel      = SecurityLevel.Low,
                HasInput           = true,
                HasOutput          = true,
                Description        = "Fetches the list of paired devices from the Zigbee2MQTT bridge.",
                SupportedCapabilities = ["read_sensor"],
                Settings =
                [
                    new SettingDefinition { Name = "mqttHost", Label = "MQTT Broker Host", Type = "text",     Required = true,  DefaultValue = "localhost" },
                    new SettingDefinition { Name = "mqttPort", Label = "MQTT Port",        Type = "number",   DefaultValue = "1883" },
                    new SettingDefinition { Name = "mqttUser", Label = "MQTT Username",    Type = "text" },
                    new SettingDefinition { Name = "mqttPass", Label = "MQTT Password",    Type = "password", IsSecret = true },
                    new SettingDefinition { Name = "timeoutMs", Label = "Wait Timeout (ms)", Type = "number", DefaultValue = "5000" },
                ],
            },
        ];
    }
}
