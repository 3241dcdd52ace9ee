/*
 * Immutable record of one discovered slave: its address, unit id, response time and exception
 * details.
 */
namespace ModbusBridge.Core.Models;

public sealed record ModbusSlaveDiscovered
{
    /// <summary>
    /// Required, so every object initializer must set Host.
    /// </summary>
    public required string Host { get; init; }
    public int Port { get; init; }
    public byte UnitId { get; init; }
    public int ResponseTimeMs { get; init; }
    public bool IsExceptionResponse { get; init; }
    public byte? ExceptionCode { get; init; }
}
