/*
 * Declares the initiator side of the CASE handshake: building Sigma1, consuming the peer's Sigma2
 * bytes, then building Sigma3, each with session, fabric and security contexts and returning a
 * CaseResult.
 */
using MatterBridge.Core.Models;

namespace MatterBridge.Security.Protocols;

/// <summary>
/// Defines CASE transitions for request generation and response processing.
/// </summary>
public interface IMatterCaseProtocol
{
    CaseResult CreateSigma1(MatterSessionContext session, MatterFabricContext fabric, MatterSecurityContext context, CancellationToken cancellationToken);
    CaseResult ProcessSigma2(MatterSessionContext session, MatterFabricContext fabric, MatterSecurityContext context, ReadOnlySpan<byte> response, CancellationToken cancellationToken);
    CaseResult CreateSigma3(MatterSessionContext session, MatterFabricContext fabric, MatterSecurityContext context, CancellationToken cancellationToken);
}
