namespace MatterBridge.Core.Models;

/// <summary>
/// Result returned by a CASE/PASE progression step.
/// </summary>
public sealed record HandshakeResult(
    MatterSecurityContext SecurityContext,
    MatterSessionContext SessionContext,
    ReadOnlyMemory<byte> OutboundPayload,
    bool IsComplete,
    string StepName,
    string? Error = null);
