/*
 * Turns commands into MQTT nodes using command and telemetry topic trees keyed by a device name.
 * Resolve derives the name from topicPrefix metadata or the address, and the broker from metadata
 * or the address. It sends writes and the energy query to Publish and telemetry to Subscribe, and
 * unknown ids return null. Here the broker comes first in the helper parameters.
 */
using Dalsavik.Core.Discovery;

namespace Dalsavik.Api.Engine.Discovery.Adapters;

/// <summary>
/// Firmware adapter for Tasmota devices (open-source ESP8266/ESP32 firmware).
/// Tasmota defaults to <c>cmnd/{topic}/Power</c> for commands and
/// <c>tele/{topic}/+</c> for telemetry.
/// </summary>
public sealed class TasmotaMqttAdapter : IFirmwareAdapter
{
    public string AdapterId => "tasmota_mqtt";
    public string DisplayName => "Tasmota (MQTT)";
    public string Description => "Tasmota open-source firmware via MQTT broker";
    public string Icon => "⚡";

    public IReadOnlyList<string> SupportedProtocols => ["mqtt"];

    public IReadOnlyList<string> SupportedCommands =>
        ["switch_on", "switch_off", "toggle", "set_brightness", "energy_monitor", "telemetry_stream"];

    public FirmwareCommandResult Resolve(
        string semanticCommandId,
        string deviceAddress,
        IReadOnlyDictionary<string, string> deviceMetadata)
    {
        var deviceName = ExtractDeviceName(deviceAddress, deviceMetadata);
        var broker     = deviceMetadata.TryGetValue("broker", out var b) ? b : deviceAddress;

        // energy_monitor publishes an empty payload rather than subscribing, and set_brightness
        // always sends 50. For example, topicPrefix "tele/plug1" gives the topic
        // cmnd/plug1/Dimmer.
        return semanticCommandId switch
        {
            "switch_on"        => Publish(broker, $"cmnd/{deviceName}/Power",    "ON",     $"Turn On – {deviceName}"),
            "switch_off"       => Publish(broker, $"cmnd/{deviceName}/Power",    "OFF",    $"Turn Off – {deviceName}"),
            "toggle"           => Publish(broker, $"cmnd/{deviceName}/Power",    "TOGGLE", $"Toggle – {deviceName}"),
            "set_brightness"   => Publish(broker, $"cmnd/{deviceName}/Dimmer",   "50",     $"Set Brightness – {deviceName}"),
            "energy_monitor"   => Publish(broker, $"cmnd/{deviceName}/EnergyRes", "",      $"Query Energy – {deviceName}"),
            "telemetry_stream" => Subscribe(broker, $"tele/{deviceName}/+",       $"Telemetry – {deviceName}"),
            _                  => null!,
        };
    }

    /// <summary>
    /// Publish uses QoS 1 while Subscribe uses QoS 0, unlike EspHomeMqttAdapter, which uses 0 for
    /// both.
    /// </summary>
    private static FirmwareCommandResult Publish(string broker, string topic, string payload, string label) => new()
    {
        NodeType = "mqtt.publish",
        SuggestedLabel = label,
        Settings = new Dictionary<string, object>
        {
            ["host"]    = broker,
            ["port"]    = "1883",
            ["topic"]   = topic,
            ["payload"] = payload,
            ["qos"]     = "1",
        },
    };

    private static FirmwareCommandResult Subscribe(string broker, string topic, string label) => new()
    {
        NodeType = "mqtt.subscribe",
        SuggestedLabel = label,
        Settings = new Dictionary<string, object>
        {
            ["host"]  = broker,
            ["port"]  = "1883",
            ["topic"] = topic,
            ["qos"]   = "0",
        },
    };

    /// <summary>
    /// Keeps only the final slash segment, so "cmnd/plug1" and "plug1" both give "plug1". An empty
    /// topicPrefix falls back to the address, and a trailing slash gives an empty name.
    /// </summary>
    private static string ExtractDeviceName(
        string deviceAddress,
        IReadOnlyDictionary<string, string> metadata)
    {
        if (metadata.TryGetValue("topicPrefix", out var prefix) && !string.IsNullOrEmpty(prefix))
            return prefix.Split('/').Last();

        return deviceAddress.Split('/').Last();
    }
}
