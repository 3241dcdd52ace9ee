/*
 * Builds a single modbusTcp.request node that reads holding registers, with the connection and
 * register range taken from discovery metadata or fixed defaults. Only the two read commands are
 * mapped, and any other id returns null.
 */
using Dalsavik.Core.Discovery;

namespace Dalsavik.Api.Engine.Discovery.Adapters;

/// <summary>
/// Firmware adapter for Modbus TCP devices (PLCs, gateways, energy meters).
/// Produces a <c>modbusTcp.request</c> node with discovered host, port, and unit ID.
/// </summary>
public sealed class ModbusTcpFirmwareAdapter : IFirmwareAdapter
{
    public string AdapterId => "modbus_tcp";
    public string DisplayName => "Modbus TCP (PLC / Gateway)";
    public string Description => "Modbus TCP device reached via LAN — uses modbusTcp.request nodes";
    public string Icon => "⚙";

    public IReadOnlyList<string> SupportedProtocols => ["modbus"];
    public IReadOnlyList<string> SupportedCommands => ["read_sensor", "telemetry_stream"];

    public FirmwareCommandResult Resolve(
        string semanticCommandId,
        string deviceAddress,
        IReadOnlyDictionary<string, string> deviceMetadata)
    {
        if (semanticCommandId != "read_sensor" && semanticCommandId != "telemetry_stream")
            return null!;

        // A host key that is present but blank falls back to the device address. The other keys
        // accept any present value, even an empty one.
        var host        = deviceMetadata.TryGetValue("host", out var h) && !string.IsNullOrWhiteSpace(h) ? h : deviceAddress;
        var port        = deviceMetadata.TryGetValue("port", out var p) ? p : "502";
        var unitId      = deviceMetadata.TryGetValue("unitId", out var u) ? u : "1";
        var startAddr   = deviceMetadata.TryGetValue("startAddress", out var sa) ? sa : "0";
        var count       = deviceMetadata.TryGetValue("count", out var c) ? c : "1";

        return new FirmwareCommandResult
        {
            NodeType       = "modbusTcp.request",
            SuggestedLabel = $"Modbus Read {host} u{unitId}",
            Settings = new Dictionary<string, object>
            {
                ["host"]         = host,
                ["port"]         = port,
                ["unitId"]       = unitId,
                ["operation"]    = "readHoldingRegisters",
                ["startAddress"] = startAddr,
                ["count"]        = count,
                ["dataType"]     = "raw",
                ["timeoutMs"]    = "3000",
            },
        };
    }
}
