/*
 * Maps switch and sensor commands to http.request nodes aimed at fixed paths on the device's host.
 * Resolve strips any scheme from the address with NormalizeHost, then uses Post for the three
 * switch actions and Get for the sensor read. Unknown command ids return null.
 */
using Dalsavik.Core.Discovery;

namespace Dalsavik.Api.Engine.Discovery.Adapters;

/// <summary>
/// Firmware adapter for ESPHome devices using the native HTTP REST API.
/// Produces http.request nodes targeting the <c>/switch</c> and <c>/sensor</c> endpoints.
/// </summary>
public sealed class EspHomeHttpAdapter : IFirmwareAdapter
{
    public string AdapterId => "esphome_http";
    public string DisplayName => "ESPHome (HTTP)";
    public string Description => "ESPHome firmware via native HTTP REST API";
    public string Icon => "🔌";

    public IReadOnlyList<string> SupportedProtocols => ["http", "mdns"];

    public IReadOnlyList<string> SupportedCommands =>
        ["switch_on", "switch_off", "toggle", "read_sensor"];

    public FirmwareCommandResult Resolve(
        string semanticCommandId,
        string deviceAddress,
        IReadOnlyDictionary<string, string> deviceMetadata)
    {
        var host = NormalizeHost(deviceAddress);

        return semanticCommandId switch
        {
            "switch_on"   => Post($"http://{host}/switch/turn_on",   "Turn On (ESPHome HTTP)"),
            "switch_off"  => Post($"http://{host}/switch/turn_off",  "Turn Off (ESPHome HTTP)"),
            "toggle"      => Post($"http://{host}/switch/toggle",    "Toggle (ESPHome HTTP)"),
            "read_sensor" => Get ($"http://{host}/sensor/value",      "Read Sensor (ESPHome HTTP)"),
            _             => null!,
        };
    }

    /// <summary>
    /// POST nodes always carry an empty body string, while Get nodes leave out the body key
    /// entirely.
    /// </summary>
    private static FirmwareCommandResult Post(string url, string label) => new()
    {
        NodeType = "http.request",
        SuggestedLabel = label,
        Settings = new Dictionary<string, object>
        {
            ["url"]    = url,
            ["method"] = "POST",
            ["body"]   = "",
        },
    };

    private static FirmwareCommandResult Get(string url, string label) => new()
    {
        NodeType = "http.request",
        SuggestedLabel = label,
        Settings = new Dictionary<string, object>
        {
            ["url"]    = url,
            ["method"] = "GET",
        },
    };

    private static string NormalizeHost(string address)
    {
        if (address.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            return address[7..];
        if (address.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return address[8..];
        return address;
    }
}
