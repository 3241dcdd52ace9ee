/*
 * Builds MQTT publish or subscribe nodes for a device whose topics start with a device name.
 * Resolve derives that name from the topicPrefix metadata or the address, and takes the broker
 * from metadata or the address. It then sends switch actions to Publish with a fixed payload and
 * reads to Subscribe with a wildcard topic. Unknown command ids return null.
 */
using Dalsavik.Core.Discovery;

namespace Dalsavik.Api.Engine.Discovery.Adapters;

/// <summary>
/// Firmware adapter for ESPHome devices configured to speak MQTT.
/// Uses <c>{device_name}/switch/main_switch/command</c> for writes and
/// <c>{device_name}/sensor/#</c> for reads.
/// </summary>
public sealed class EspHomeMqttAdapter : IFirmwareAdapter
{
    public string AdapterId => "esphome_mqtt";
    public string DisplayName => "ESPHome (MQTT)";
    public string Description => "ESPHome firmware with MQTT component enabled";
    public string Icon => "🔌";

    public IReadOnlyList<string> SupportedProtocols => ["mqtt"];

    public IReadOnlyList<string> SupportedCommands =>
        ["switch_on", "switch_off", "toggle", "read_sensor", "telemetry_stream"];

    public FirmwareCommandResult Resolve(
        string semanticCommandId,
        string deviceAddress,
        IReadOnlyDictionary<string, string> deviceMetadata)
    {
        var deviceName = ExtractDeviceName(deviceAddress, deviceMetadata);
        // Without a broker entry, the device address itself becomes the broker host, so one
        // address string can serve both as the broker and as the source of the name.
        var broker     = deviceMetadata.TryGetValue("broker",      out var b) ? b : deviceAddress;

        // The three switch actions publish to the same command topic and differ only in payload.
        // read_sensor narrows to the sensor subtree, while telemetry_stream takes everything under
        // the name.
        return semanticCommandId switch
        {
            "switch_on"        => Publish($"{deviceName}/switch/main_switch/command",    "TURN_ON",  $"Turn On – {deviceName}",    broker),
            "switch_off"       => Publish($"{deviceName}/switch/main_switch/command",    "TURN_OFF", $"Turn Off – {deviceName}",   broker),
            "toggle"           => Publish($"{deviceName}/switch/main_switch/command",    "TOGGLE",   $"Toggle – {deviceName}",     broker),
            "read_sensor"      => Subscribe($"{deviceName}/sensor/#",                    $"Read Sensor – {deviceName}", broker),
            "telemetry_stream" => Subscribe($"{deviceName}/#",                           $"Telemetry – {deviceName}",   broker),
            _                  => null!,
        };
    }

    /// <summary>
    /// Publish and Subscribe both use port 1883 and QoS 0, and only publish nodes carry a payload.
    /// </summary>
    private static FirmwareCommandResult Publish(string topic, string payload, string label, string broker) => new()
    {
        NodeType       = "mqtt.publish",
        SuggestedLabel = label,
        Settings       = new Dictionary<string, object>
        {
            ["host"]    = broker,
            ["port"]    = "1883",
            ["topic"]   = topic,
            ["payload"] = payload,
            ["qos"]     = "0",
        },
    };

    private static FirmwareCommandResult Subscribe(string topic, string label, string broker) => new()
    {
        NodeType       = "mqtt.subscribe",
        SuggestedLabel = label,
        Settings       = new Dictionary<string, object>
        {
            ["host"]  = broker,
            ["port"]  = "1883",
            ["topic"] = topic,
            ["qos"]   = "0",
        },
    };

    private static string ExtractDeviceName(
        string deviceAddress,
        IReadOnlyDictionary<string, string> metadata)
    {
        if (metadata.TryGetValue("topicPrefix", out var prefix) && !string.IsNullOrEmpty(prefix))
            return prefix.Split('/').Last();

        return deviceAddress.Split('/').Last();
    }
}
