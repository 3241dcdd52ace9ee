namespace ModbusBridge.Core.Models;

/// <summary>
/// Broadcast probe: find Modbus TCP slaves (unit IDs) that respond on a host:port.
/// </summary>
public sealed record ModbusSlaveDiscoveryRequest
{
    public required string Host { get; init; }

    public int Port { get; init; } = 502;

    public byte UnitIdStart { get; init; } = 1;

    /// <summary>
    /// 247 is the top of the standard Modbus unit ID range.
    /// </summary>
    public byte UnitIdEnd { get; init; } = 247;

    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(2);

    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Register 0 is read by default, unless another address is set.
    /// </summary>
    public ushort ProbeRegisterAddress { get; init; }

    public ushort ProbeRegisterCount { get; init; } = 1;

    public int MaxParallelProbes { get; init; } = 16;
}
