/*
 * Holds the outcome of one receive attempt: Success sets IsSuccess and Message, while Fail leaves
 * Message null and carries the error text and an optional code.
 */
namespace CanBusBridge.Core.Models;

public sealed record CanBusReceiveResult
{
    public bool IsSuccess { get; init; }
    public string? Error { get; init; }
    public string? ErrorCode { get; init; }
    public CanBusMessage? Message { get; init; }

    public static CanBusReceiveResult Success(CanBusMessage message) => new()
    {
        IsSuccess = true,
        Message = message
    };

    /// <summary>
    /// errorCode defaults to null when the caller gives no code.
    /// </summary>
    public static CanBusReceiveResult Fail(string error, string? errorCode = null) => new()
    {
        IsSuccess = false,
        Error = error,
        ErrorCode = errorCode
    };
}
