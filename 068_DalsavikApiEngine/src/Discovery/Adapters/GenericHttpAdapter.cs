using Dalsavik.Core.Discovery;

namespace Dalsavik.Api.Engine.Discovery.Adapters;

/// <summary>
/// Wildcard adapter that handles any HTTP device discovered on the network.
/// Produces http.request nodes using a best-guess URL derived from the device address.
/// </summary>
public sealed class GenericHttpAdapter : IFirmwareAdapter
{
    public string AdapterId => "generic_http";
    public string DisplayName => "Generic HTTP";
    public string Description => "Any HTTP device — configure URL and method manually";
    public string Icon => "🌐";

    public IReadOnlyList<string> SupportedProtocols => ["http", "ssdp", "mdns", "coap"];

    public IReadOnlyList<string> SupportedCommands =>
        ["switch_on", "switch_off", "toggle", "set_brightness", "read_sensor", "energy_monitor", "open_close"];

    public FirmwareCommandResult Resolve(
        string semanticCommandId,
        string deviceAddress,
        IReadOnlyDictionary<string, string> deviceMetadata)
    {
        var host = NormalizeHost(deviceAddress);
        var url  = $"http://{host}";

        // open_close always posts to /open, and there is no separate close path.
        return semanticCommandId switch
        {
            "switch_on"       => Post(url + "/on",       "Turn On (HTTP)"),
            "switch_off"      => Post(url + "/off",      "Turn Off (HTTP)"),
            "toggle"          => Post(url + "/toggle",   "Toggle (HTTP)"),
            "set_brightness"  => Post(url + "/brightness", "Set Brightness (HTTP)"),
            "read_sensor"     => Get (url + "/status",   "Read Sensor (HTTP)"),
            "energy_monitor"  => Get (url + "/energy",   "Energy Monitor (HTTP)"),
            "open_close"      => Post(url + "/open",     "Open/Close (HTTP)"),
            _                 => null!,
        };
    }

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
