/*
 * Maps lighting commands to http.request PUT nodes against one light's state URL on a bridge.
 * Resolve builds that URL from the host, an API key and a light id, then pairs it with a fixed
 * JSON body per command through Put. Unknown ids, including toggle, return null.
 */
using Dalsavik.Core.Discovery;

namespace Dalsavik.Api.Engine.Discovery.Adapters;

/// <summary>
/// Firmware adapter for Philips Hue Bridge devices using the Hue v1 REST API.
/// Produces http.request nodes targeting <c>/api/{username}/lights/{id}/state</c>.
/// </summary>
public sealed class PhilipsHueHttpAdapter : IFirmwareAdapter
{
    public string AdapterId => "hue_http";
    public string DisplayName => "Philips Hue (HTTP)";
    public string Description => "Philips Hue Bridge via Hue v1 REST API";
    public string Icon => "💡";

    public IReadOnlyList<string> SupportedProtocols => ["http", "ssdp"];

    public IReadOnlyList<string> SupportedCommands =>
        ["switch_on", "switch_off", "set_brightness", "set_color_temp", "set_color"];

    public FirmwareCommandResult Resolve(
        string semanticCommandId,
        string deviceAddress,
        IReadOnlyDictionary<string, string> deviceMetadata)
    {
        var host     = NormalizeHost(deviceAddress);
        // Without apiKey, a literal brace placeholder stays in the URL as plain text.
        var apiKey   = deviceMetadata.TryGetValue("apiKey",  out var k) ? k : "{hue_api_key}";
        var lightId  = deviceMetadata.TryGetValue("lightId", out var l) ? l : "1";
        var baseUrl  = $"http://{host}/api/{apiKey}/lights/{lightId}/state";

        // Each body is a constant JSON literal, so nothing from metadata changes the brightness,
        // temperature or colour values.
        return semanticCommandId switch
        {
            "switch_on"        => Put(baseUrl, "{\"on\":true}",        $"Turn On – Light {lightId}"),
            "switch_off"       => Put(baseUrl, "{\"on\":false}",       $"Turn Off – Light {lightId}"),
            "set_brightness"   => Put(baseUrl, "{\"bri\":254}",        $"Set Brightness – Light {lightId}"),
            "set_color_temp"   => Put(baseUrl, "{\"ct\":250}",         $"Set Color Temp – Light {lightId}"),
            "set_color"        => Put(baseUrl, "{\"hue\":0,\"sat\":254,\"bri\":254}", $"Set Color – Light {lightId}"),
            _                  => null!,
        };
    }

    /// <summary>
    /// Put is the only node builder here and the only one in these adapters that sets contentType.
    /// </summary>
    private static FirmwareCommandResult Put(string url, string body, string label) => new()
    {
        NodeType = "http.request",
        SuggestedLabel = label,
        Settings = new Dictionary<string, object>
        {
            ["url"]     = url,
            ["method"]  = "PUT",
            ["body"]    = body,
            ["contentType"] = "application/json",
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
