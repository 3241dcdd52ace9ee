/*
 * Declares the initiator side of the PASE handshake as create and process steps in message order:
 * the PBKDF parameter request and its response, Pake1, the peer's Pake2, Pake3 and a finish step.
 * Each step returns a PaseResult, and the process steps receive the peer's raw response bytes.
 */
using MatterBridge.Core.Models;

namespace MatterBridge.Security.Protocols;

/// <summary>
/// Defines PASE transitions for request generation and response processing.
/// </summary>
public interface IMatterPaseProtocol
{
    PaseResult CreatePbkdfParamRequest(MatterSessionContext session, MatterSecurityContext context, CancellationToken cancellationToken);
    /// <summary>
    /// Overload that also receives a MatterExchangeContext; the same pair of overloads recurs for
    /// Pake1, Pake3 and Finish, while the process methods have none.
    /// </summary>
    PaseResult CreatePbkdfParamRequest(MatterSessionContext session, MatterSecurityContext context, MatterExchangeContext exchange, CancellationToken cancellationToken);
    PaseResult ProcessPbkdfParamResponse(MatterSessionContext session, MatterSecurityContext context, ReadOnlySpan<byte> response, CancellationToken cancellationToken);
    PaseResult CreatePasePake1(MatterSessionContext session, MatterSecurityContext context, CancellationToken cancellationToken);
    PaseResult CreatePasePake1(MatterSessionContext session, MatterSecurityContext context, MatterExchangeContext exchange, CancellationToken cancellationToken);
    /// <summary>
    /// After the parameter exchange, Pake2 is the only round read from the peer; this side creates
    /// the others.
    /// </summary>
    PaseResult ProcessPasePake2(MatterSessionContext session, MatterSecurityContext context, ReadOnlySpan<byte> response, CancellationToken cancellationToken);
    PaseResult CreatePasePake3(MatterSessionContext session, MatterSecurityContext context, CancellationToken cancellationToken);
    PaseResult CreatePasePake3(MatterSessionContext session, MatterSecurityContext context, MatterExchangeContext exchange, CancellationToken cancellationToken);
    PaseResult CreatePaseFinish(MatterSessionContext session, MatterSecurityContext context, CancellationToken cancellationToken);
    PaseResult CreatePaseFinish(MatterSessionContext session, MatterSecurityContext context, MatterExchangeContext exchange, CancellationToken cancellationToken);
    // Backward-compatible aliases.
    PaseResult CreatePaseStep1(MatterSessionContext session, MatterSecurityContext context, CancellationToken cancellationToken);
    PaseResult ProcessPaseStep2(MatterSessionContext session, MatterSecurityContext context, ReadOnlySpan<byte> response, CancellationToken cancellationToken);
}
