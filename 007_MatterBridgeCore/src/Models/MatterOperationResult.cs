namespace MatterBridge.Core.Models;

/// <summary>
/// Represents the outcome of an operation with optional payload.
/// </summary>
public sealed record MatterOperationResult<TContext, TPayload>(
    TContext Context,
    TPayload Payload,
    bool IsSuccess,
    string? Error = null);
