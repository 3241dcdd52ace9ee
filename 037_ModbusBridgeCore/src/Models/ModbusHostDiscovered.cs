namespace ModbusBridge.Core.Models;

/// <summary>
/// A Modbus TCP endpoint that accepted a connection (and optionally answered probes).
/// </summary>
public sealed record ModbusHostDiscovered
{
    public required string Host { get; init; }

    public int Port { get; init; }

    /// <summary>
    /// Time taken to connect, in milliseconds.
    /// </summary>
    public int ConnectTimeMs { get; init; }

    /// <summary>Unit IDs that responded during slave probe, if enabled.</summary>
    public IReadOnlyList<byte> RespondingUnitIds { get; init; } = Array.Empty<byte>();
}
