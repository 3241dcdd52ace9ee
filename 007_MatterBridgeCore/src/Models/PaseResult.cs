namespace MatterBridge.Core.Models;

/// <summary>
/// Represents the result of a PASE step.
/// </summary>
public sealed record PaseResult(
    MatterSessionContext SessionContext,
    MatterSecurityContext SecurityContext,
    ReadOnlyMemory<byte> OutboundPayload,
    bool IsHandshakeComplete,
    string StepName,
    string? Error = null);
