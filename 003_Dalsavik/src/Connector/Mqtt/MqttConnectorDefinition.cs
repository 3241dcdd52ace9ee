/*
 * Describes the MQTT connector and its two capability contracts, publish and subscribe: display
 * metadata, the settings form each node shows with its defaults, and the subscribe output schema.
 * The executors with the same connector and capability ids read these settings from node.Settings
 * by the Name strings given here. Renaming a setting therefore means changing the key the executor
 * looks up. A default shown here matches runtime behaviour only where the executor applies the
 * same fallback.
 */
namespace Dalsavik.Connector.Mqtt;

using Dalsavik.Core.Connectors;

public class MqttConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// Both executors return this same id from their own ConnectorId.
    /// </summary>
    public override string ConnectorId => "mqtt";
    public override string DisplayName => "MQTT";
    public override string Icon => "📡";
    public override string Color => "#7c3aed";
    public override string Description =>
        "Publish and subscribe to MQTT topics. Works with Home Assistant, Tasmota, ESPHome, Zigbee2MQTT, and more.";

    /// <summary>
    /// The expression-bodied getter builds a new list and new contracts on every read. The
    /// subscribe contract has no QoS setting because its executor always subscribes at QoS 0. Its
    /// timeoutMs default of 10000 matches the executor's fallback when the value is missing or not
    /// an integer.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new CapabilityContract
        {
            // The publish defaults mirror the executor's fallbacks: host localhost, port 1883, QoS
            // 1. The executor merges input unless mergeInput is exactly "false" and retains only
            // when retain is exactly "true", so both toggle defaults agree with an unset value.
            // The QoS option values 0 to 2 are parsed as integers and cast to the library's QoS
            // level.
            CapabilityId = "publish",
            DisplayName = "MQTT Publish",
            Icon = "📤", Color = "#7c3aed",
            Category = "action", CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.Medium,
            HasInput = true, HasOutput = true,
            SupportedCapabilities = ["switch_on", "switch_off", "toggle"],
            Description = "Publishes a message to an MQTT topic.",
            Settings =
            [
                new() { Name = "host",        Label = "Broker Host",  Type = "text",     Required = true, DefaultValue = "localhost" },
                new() { Name = "port",        Label = "Port",         Type = "number",   DefaultValue = "1883" },
                new() { Name = "username",    Label = "Username",     Type = "text" },
                new() { Name = "password",    Label = "Password",     Type = "password", IsSecret = true },
                new() { Name = "topic",       Label = "Topic",        Type = "text",     Required = true, Placeholder = "home/bedroom/light/set" },
                new() { Name = "payload",     Label = "Payload",      Type = "textarea", Placeholder = "ON or {\"brightness\": 200}" },
                new() { Name = "mergeInput",  Label = "Merge pipeline input into payload", Type = "toggle", DefaultValue = "true" },
                new() { Name = "retain",      Label = "Retain Message", Type = "toggle", DefaultValue = "false" },
                new() { Name = "qos",         Label = "QoS",          Type = "select",   DefaultValue = "1", Options =
                [
                    new() { Value = "0", Label = "0 — At most once"  },
                    new() { Value = "1", Label = "1 — At least once" },
                    new() { Value = "2", Label = "2 — Exactly once"  },
                ]},
            ]
        },
        new CapabilityContract
        {
            CapabilityId = "subscribe",
            DisplayName = "MQTT Subscribe",
            Icon = "📥", Color = "#7c3aed",
            Category = "action", CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.Safe,
            HasInput = true, HasOutput = true,
            SupportedCapabilities = ["telemetry_stream", "read_sensor"],
            Description = "Subscribes to an MQTT topic and waits for the next message.",
            Settings =
            [
                new() { Name = "host",       Label = "Broker Host", Type = "text",     Required = true, DefaultValue = "localhost" },
                new() { Name = "port",       Label = "Port",        Type = "number",   DefaultValue = "1883" },
                new() { Name = "username",   Label = "Username",    Type = "text" },
                new() { Name = "password",   Label = "Password",    Type = "password", IsSecret = true },
                new() { Name = "topic",      Label = "Topic / Filter", Type = "text",  Required = true, Placeholder = "home/sensors/#" },
                new() { Name = "timeoutMs",  Label = "Timeout (ms)", Type = "number",   DefaultValue = "10000" },
            ],
            OutputsSchema = new Dictionary<string, object>
            {
                ["topic"]      = "string — MQTT topic the message arrived on",
                ["payload"]    = "object | string — parsed payload (JSON object if valid JSON, raw string otherwise)",
                ["raw"]        = "string — raw message payload as UTF-8 string",
                ["receivedAt"] = "string — ISO-8601 timestamp when message was received",
            }
        },
    ];
}
