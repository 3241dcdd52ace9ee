namespace ModbusBridge.Core.Models;

/// <summary>
/// Test a single Modbus TCP host and slave unit ID.
/// </summary>
public sealed record ModbusConnectionTestRequest
{
    public required string Host { get; init; }

    public int Port { get; init; } = 502;

    /// <summary>
    /// Defaults to unit 1; the validator accepts any byte value here.
    /// </summary>
    public byte UnitId { get; init; } = 1;

    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(2);

    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>Holding register read to verify the PLC responds.</summary>
    public ushort ProbeRegisterAddress { get; init; }

    /// <summary>
    /// The validator does not check the probe register fields, so any ushort values are accepted.
    /// </summary>
    public ushort ProbeRegisterCount { get; init; } = 1;
}
