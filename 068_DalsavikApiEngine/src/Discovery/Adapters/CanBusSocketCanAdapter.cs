/*
 * Turns a semantic command into a single canBus.receive node for a CAN node, taking the interface
 * name and frame ID from discovery metadata with fixed fallbacks. Both supported commands yield
 * the same receive node, and any other id yields null.
 */
using Dalsavik.Core.Discovery;

namespace Dalsavik.Api.Engine.Discovery.Adapters;

/// <summary>
/// Firmware adapter for CAN Bus nodes — supports both real SocketCAN hardware
/// and the built-in in-process CAN bus simulator (same node type: <c>canBus.receive</c>).
/// </summary>
public sealed class CanBusSocketCanAdapter : IFirmwareAdapter
{
    public string AdapterId => "canbus_socketcan";
    public string DisplayName => "CAN Bus (SocketCAN)";
    public string Description => "CAN node reached via SocketCAN or in-process simulation";
    public string Icon => "🚌";

    public IReadOnlyList<string> SupportedProtocols => ["canbus"];
    public IReadOnlyList<string> SupportedCommands => ["read_sensor", "telemetry_stream"];

    public FirmwareCommandResult Resolve(
        string semanticCommandId,
        string deviceAddress,
        IReadOnlyDictionary<string, string> deviceMetadata)
    {
        // Both read commands share one receive node. Any other id returns null, so callers must
        // check the result.
        if (semanticCommandId != "read_sensor" && semanticCommandId != "telemetry_stream")
            return null!;

        var ifaceName = deviceMetadata.TryGetValue("interfaceName", out var i) ? i : "vcan0";
        // The ID is looked up in canIdHex, then canId, then the raw device address. For example,
        // metadata {canId: "123"} with no canIdHex gives id "123" and the label "CAN Receive 123".
        var idHex = deviceMetadata.TryGetValue("canIdHex", out var h) ? h
                  : deviceMetadata.TryGetValue("canId", out var d) ? d
                  : deviceAddress;

        return new FirmwareCommandResult
        {
            NodeType = "canBus.receive",
            SuggestedLabel = $"CAN Receive {idHex}",
            Settings = new Dictionary<string, object>
            {
                ["interface"]  = ifaceName,
                ["id"]         = idHex,
                ["timeoutMs"]  = "2000",
            },
        };
    }
}
