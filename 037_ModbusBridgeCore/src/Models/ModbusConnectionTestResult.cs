/*
 * Immutable record of one connection test's outcome, error text, response time and exception
 * details.
 */
namespace ModbusBridge.Core.Models;

public sealed record ModbusConnectionTestResult
{
    public bool Ok { get; init; }
    public string? Error { get; init; }
    public int ResponseTimeMs { get; init; }
    public bool IsExceptionResponse { get; init; }
    public byte? ExceptionCode { get; init; }
}
