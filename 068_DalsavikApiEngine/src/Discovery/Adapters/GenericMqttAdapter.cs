/*
 * Turns any supported command into an MQTT node under a single topic prefix. Resolve reads broker
 * and topicPrefix from metadata, falling back to the device address for both. The three read-style
 * commands go to a subscribe node on {prefix}/state, and every other command goes to a publish
 * node on {prefix}/command with a fixed payload. HumanName supplies the label text.
 */
using Dalsavik.Core.Discovery;

namespace Dalsavik.Api.Engine.Discovery.Adapters;

/// <summary>
/// Wildcard adapter that handles any MQTT device.
/// Produces mqtt.publish / mqtt.subscribe nodes with a best-guess topic structure.
/// </summary>
public sealed class GenericMqttAdapter : IFirmwareAdapter
{
    public string AdapterId => "generic_mqtt";
    public string DisplayName => "Generic MQTT";
    public string Description => "Any MQTT device — configure topic and payload manually";
    public string Icon => "📨";

    public IReadOnlyList<string> SupportedProtocols => ["mqtt"];

    public IReadOnlyList<string> SupportedCommands =>
        ["switch_on", "switch_off", "toggle", "set_brightness", "read_sensor",
         "telemetry_stream", "motion_detect", "energy_monitor", "open_close"];

    public FirmwareCommandResult Resolve(
        string semanticCommandId,
        string deviceAddress,
        IReadOnlyDictionary<string, string> deviceMetadata)
    {
        var broker     = deviceMetadata.TryGetValue("broker",      out var b) ? b : deviceAddress;
        // Unlike ExtractDeviceName in the other MQTT adapters, the whole prefix is kept. For
        // example, "home/lamp" yields topics such as "home/lamp/command".
        var topicPrefix = deviceMetadata.TryGetValue("topicPrefix", out var t) ? t : deviceAddress;

        // Only these three ids subscribe. energy_monitor, though it reads data, publishes an empty
        // payload to the command topic instead.
        if (semanticCommandId is "read_sensor" or "telemetry_stream" or "motion_detect")
        {
            return new FirmwareCommandResult
            {
                NodeType = "mqtt.subscribe",
                SuggestedLabel = $"Subscribe – {HumanName(semanticCommandId)}",
                Settings = new Dictionary<string, object>
                {
                    ["host"]  = broker,
                    ["port"]  = "1883",
                    ["topic"] = $"{topicPrefix}/state",
                    ["qos"]   = "0",
                },
            };
        }

        // Any id outside this list, including unsupported ones, falls through to payload "1", so
        // this adapter never returns null.
        var payload = semanticCommandId switch
        {
            "switch_on"       => "1",
            "switch_off"      => "0",
            "toggle"          => "TOGGLE",
            "set_brightness"  => "50",
            "open_close"      => "OPEN",
            "energy_monitor"  => "",
            _                 => "1",
        };

        return new FirmwareCommandResult
        {
            NodeType = "mqtt.publish",
            SuggestedLabel = $"{HumanName(semanticCommandId)} – Generic MQTT",
            Settings = new Dictionary<string, object>
            {
                ["host"]    = broker,
                ["port"]    = "1883",
                ["topic"]   = $"{topicPrefix}/command",
                ["payload"] = payload,
                ["qos"]     = "0",
            },
        };
    }

    /// <summary>
    /// Unknown ids are echoed back unchanged, so a label such as "foo – Generic MQTT" still forms.
    /// </summary>
    private static string HumanName(string commandId) => commandId switch
    {
        "switch_on"        => "Turn On",
        "switch_off"       => "Turn Off",
        "toggle"           => "Toggle",
        "set_brightness"   => "Set Brightness",
        "read_sensor"      => "Read Sensor",
        "telemetry_stream" => "Telemetry",
        "motion_detect"    => "Motion Detect",
        "energy_monitor"   => "Energy Monitor",
        "open_close"       => "Open/Close",
        _                  => commandId,
    };
}
