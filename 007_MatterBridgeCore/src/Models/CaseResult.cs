namespace MatterBridge.Core.Models;

/// <summary>
/// Result returned by a CASE progression step, including the generated outbound message and updated state.
/// </summary>
public sealed record CaseResult(
    MatterSessionContext SessionContext,
    MatterSecurityContext SecurityContext,
    ReadOnlyMemory<byte> OutboundPayload,
    bool IsHandshakeComplete,
    string StepName,
    string? Error = null);
