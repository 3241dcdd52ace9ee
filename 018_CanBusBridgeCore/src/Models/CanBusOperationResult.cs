namespace CanBusBridge.Core.Models;

/// <summary>Outcome of a bus operation that does not return a frame.</summary>
public sealed record CanBusOperationResult
{
    /// <summary>True when the operation completed successfully.</summary>
    public bool IsSuccess { get; init; }

    /// <summary>Human-readable failure message when unsuccessful.</summary>
    public string? Error { get; init; }

    /// <summary>Stable error code for API responses.</summary>
    public string? ErrorCode { get; init; }

    /// <summary>Creates a success result.</summary>
    public static CanBusOperationResult Ok() => new() { IsSuccess = true };

    /// <summary>Creates a failure result.</summary>
    public static CanBusOperationResult Fail(string error, string? errorCode = null) =>
        new() { IsSuccess = false, Error = error, ErrorCode = errorCode };
}

/// <summary>Result of sending a CAN frame.</summary>
public sealed record CanBusSendResult
{
    /// <summary>True when the frame was written to the bus.</summary>
    public bool IsSuccess { get; init; }

    /// <summary>Error message on failure.</summary>
    public string? Error { get; init; }

    /// <summary>Stable error code on failure.</summary>
    public string? ErrorCode { get; init; }

    /// <summary>Echoed frame metadata on success.</summary>
    public CanBusMessage? Message { get; init; }

    /// <summary>Creates a success result with the sent frame.</summary>
    public static CanBusSendResult Success(CanBusMessage message) =>
        new() { IsSuccess = true, Message = message };
}
