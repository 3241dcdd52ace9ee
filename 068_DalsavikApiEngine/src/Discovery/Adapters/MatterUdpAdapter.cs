/*
 * Produces raw UDP node templates for Matter devices. Switch actions become matter.sendRaw nodes
 * aimed at an address and port, and reads become matter.receiveRaw nodes listening on that port.
 * Resolve settles address and port from metadata before choosing, and unknown ids return null.
 */
using Dalsavik.Core.Discovery;

namespace Dalsavik.Api.Engine.Discovery.Adapters;

/// <summary>
/// Firmware adapter for Matter devices producing
/// <c>matter.sendRaw</c> and <c>matter.receiveRaw</c> node types.
/// </summary>
public sealed class MatterUdpAdapter : IFirmwareAdapter
{
    public string AdapterId => "matter_udp";
    public string DisplayName => "Matter (UDP)";
    public string Description => "Matter device reached over operational UDP";
    public string Icon => "🧩";

    public IReadOnlyList<string> SupportedProtocols => ["matter"];
    public IReadOnlyList<string> SupportedCommands =>
        ["switch_on", "switch_off", "toggle", "read_sensor", "telemetry_stream"];

    public FirmwareCommandResult Resolve(
        string semanticCommandId,
        string deviceAddress,
        IReadOnlyDictionary<string, string> deviceMetadata)
    {
        // For example, metadata {address: "fd00::1"} with no ipAddress gives "fd00::1". With
        // neither key, the discovered deviceAddress is used.
        var address = deviceMetadata.TryGetValue("ipAddress", out var ip) ? ip
                    : deviceMetadata.TryGetValue("address", out var addr) ? addr
                    : deviceAddress;
        var port    = deviceMetadata.TryGetValue("port", out var p) ? p : "5540";

        // The three switch actions produce identical settings and differ only in label, because
        // payloadHex is empty in each.
        return semanticCommandId switch
        {
            "switch_on"   => SendRaw(address, port, "Matter On (UDP)"),
            "switch_off"  => SendRaw(address, port, "Matter Off (UDP)"),
            "toggle"      => SendRaw(address, port, "Matter Toggle (UDP)"),
            "read_sensor" or "telemetry_stream"
                          => ReceiveRaw(port, "Matter Receive (UDP)"),
            _             => null!,
        };
    }

    private static FirmwareCommandResult SendRaw(string address, string port, string label) => new()
    {
        NodeType       = "matter.sendRaw",
        SuggestedLabel = label,
        Settings       = new Dictionary<string, object>
        {
            ["address"]    = address,
            ["port"]       = port,
            ["payloadHex"] = string.Empty,
        },
    };

    /// <summary>
    /// The receive node gets only the port, used as the local listen port, and the device address
    /// is not passed on.
    /// </summary>
    private static FirmwareCommandResult ReceiveRaw(string port, string label) => new()
    {
        NodeType       = "matter.receiveRaw",
        SuggestedLabel = label,
        Settings       = new Dictionary<string, object>
        {
            ["listenPort"] = port,
            ["timeoutMs"]  = "2000",
        },
    };
}
