/*
 * Turns semantic device commands into MQTT node settings for devices behind a Zigbee2MQTT bridge.
 * Resolve first derives a device name and a broker host from the address and metadata. It then
 * builds either a publish to "zigbee2mqtt/<name>/set" with a fixed JSON payload or a subscribe to
 * "zigbee2mqtt/<name>". Command ids outside the switch get null.
 */
using System.Collections.Generic;
using System.Linq;
using Dalsavik.Core.Discovery;

namespace Dalsavik.Api.Engine.Discovery.Adapters;

public sealed class ZigBeeZ2MAdapter : IFirmwareAdapter
{
    public string AdapterId => "zigbee_z2m";
    public string DisplayName => "ZigBee via Zigbee2MQTT";
    public string Description => "ZigBee device controlled through Zigbee2MQTT bridge";
    public string Icon => "📡";
    public IReadOnlyList<string> SupportedProtocols => new[] { "mqtt", "zigbee" };
    public IReadOnlyList<string> SupportedCommands => new[]
    {
        "switch_on", "switch_off", "toggle", "set_brightness", "set_color_temp", "set_color",
        "read_sensor", "telemetry_stream"
    };

    public FirmwareCommandResult? Resolve(string semanticCommandId, string deviceAddress,
        IReadOnlyDictionary<string, string> deviceMetadata)
    {
        var deviceName = ExtractDeviceName(deviceAddress, deviceMetadata);
        // With no "broker" entry, the device address doubles as the MQTT host.
        var broker = deviceMetadata.TryGetValue("broker", out var b) ? b : deviceAddress;
        var cmdTopic = $"zigbee2mqtt/{deviceName}/set";

        return semanticCommandId switch
        {
            "switch_on" => Publish(broker, cmdTopic, "{\"state\":\"ON\"}", $"ZB Turn On – {deviceName}"),
            "switch_off" => Publish(broker, cmdTopic, "{\"state\":\"OFF\"}", $"ZB Turn Off – {deviceName}"),
            "toggle" => Publish(broker, cmdTopic, "{\"state\":\"TOGGLE\"}", $"ZB Toggle – {deviceName}"),
            "set_brightness" => Publish(broker, cmdTopic, "{\"brightness\":128}", $"ZB Set Brightness – {deviceName}"),
            "set_color_temp" => Publish(broker, cmdTopic, "{\"color_temp\":250}", $"ZB Color Temp – {deviceName}"),
            "set_color" => Publish(broker, cmdTopic, "{\"color\":{\"x\":0.3,\"y\":0.3}}", $"ZB Set Color – {deviceName}"),
            "read_sensor" or "telemetry_stream" => Subscribe(broker, $"zigbee2mqtt/{deviceName}",
                $"ZB Telemetry – {deviceName}"),
            _ => null
        };
    }

    /// <summary>
    /// Port and QoS go into Settings as strings, with port 1883 and QoS 1 for commands.
    /// </summary>
    private static FirmwareCommandResult Publish(string broker, string topic, string payload, string label) => new()
    {
        NodeType = "mqtt.publish",
        SuggestedLabel = label,
        Settings = new Dictionary<string, object>
        {
            ["host"] = broker, ["port"] = "1883", ["topic"] = topic, ["payload"] = payload, ["qos"] = "1"
        }
    };

    /// <summary>
    /// Subscriptions use QoS 0.
    /// </summary>
    private static FirmwareCommandResult Subscribe(string broker, string topic, string label) => new()
    {
        NodeType = "mqtt.subscribe",
        SuggestedLabel = label,
        Settings = new Dictionary<string, object>
            { ["host"] = broker, ["port"] = "1883", ["topic"] = topic, ["qos"] = "0" }
    };

    private static string ExtractDeviceName(string deviceAddress, IReadOnlyDictionary<string, string> metadata)
    {
        // A prefix "zigbee2mqtt/kitchen_lamp" yields "kitchen_lamp"; a missing or empty prefix
        // falls back to the address.
        if (metadata.TryGetValue("topicPrefix", out var prefix) && !string.IsNullOrEmpty(prefix))
            return prefix.Split('/').Last();
        return deviceAddress;
    }
}
