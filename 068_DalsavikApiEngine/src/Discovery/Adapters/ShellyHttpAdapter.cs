/*
 * Maps relay and energy commands to http.request GET nodes. Switching is expressed as a query
 * string on the relay path, so no POST or body is ever produced. Resolve strips the scheme from
 * the address, and unknown ids return null.
 */
using Dalsavik.Core.Discovery;

namespace Dalsavik.Api.Engine.Discovery.Adapters;

/// <summary>
/// Firmware adapter for Shelly smart relay / plug / dimmer devices.
/// Uses the <c>/relay/0</c> endpoint for switching and <c>/rpc/Switch.GetStatus</c> for energy status.
/// </summary>
public sealed class ShellyHttpAdapter : IFirmwareAdapter
{
    public string AdapterId => "shelly_http";
    public string DisplayName => "Shelly (HTTP)";
    public string Description => "Shelly smart relay / plug via HTTP REST API";
    public string Icon => "🐚";

    public IReadOnlyList<string> SupportedProtocols => ["http", "ssdp"];

    public IReadOnlyList<string> SupportedCommands =>
        ["switch_on", "switch_off", "toggle", "energy_monitor"];

    public FirmwareCommandResult Resolve(
        string semanticCommandId,
        string deviceAddress,
        IReadOnlyDictionary<string, string> deviceMetadata)
    {
        var host = NormalizeHost(deviceAddress);

        // Every URL addresses relay channel 0. Metadata is never read, so no other channel can be
        // chosen.
        return semanticCommandId switch
        {
            "switch_on"       => Get($"http://{host}/relay/0?turn=on",  "Turn On (Shelly)"),
            "switch_off"      => Get($"http://{host}/relay/0?turn=off", "Turn Off (Shelly)"),
            "toggle"          => Get($"http://{host}/relay/0?turn=toggle","Toggle (Shelly)"),
            "energy_monitor"  => Get($"http://{host}/rpc/Switch.GetStatus?id=0", "Energy Status (Shelly)"),
            _                 => null!,
        };
    }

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

    /// <summary>
    /// The prefix match ignores case, and the slice lengths 7 and 8 match the two scheme prefixes.
    /// </summary>
    private static string NormalizeHost(string address)
    {
        if (address.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            return address[7..];
        if (address.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return address[8..];
        return address;
    }
}
