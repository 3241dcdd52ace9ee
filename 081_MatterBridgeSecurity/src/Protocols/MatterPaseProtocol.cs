/*
 * Runs the initiator side of a passcode-based session setup as a chain of steps. Each step takes
 * the current session and security context and returns a PaseResult holding the updated records,
 * any outgoing frame and, on failure, an error text. The steps must run in order: PBKDF request,
 * PBKDF response, Pake1, Pake2, Pake3, Finish. Each step reads values an earlier step stored in
 * context metadata or fields, such as w0, pA, pB, the salt and the shared secret. Updates are
 * copies made with with expressions, and a failed step returns the context it was given.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using MatterBridge.Core.Common;
using MatterBridge.Core.Models;
using MatterBridge.Protocol.Codecs;
using MatterBridge.Protocol.Messages;
using MatterBridge.Security.Crypto;
using MatterBridge.Tlv;
using MatterBridge.Tlv.Models;

namespace MatterBridge.Security.Protocols;

public sealed class MatterPaseProtocol : IMatterPaseProtocol
{
    /// <summary>
    /// Inclusive bounds for the iteration count taken from the peer: 999 and 100001 are rejected,
    /// while 1000 and 100000 pass. The upper bound also keeps the later cast to int within range.
    /// </summary>
    private const uint MinPbkdfIterations = 1000;
    private const uint MaxPbkdfIterations = 100000;

    private readonly IMatterMessageCodec _codec;

    /// <summary>
    /// A null codec falls back to a new MatterMessageCodec, so callers need not supply one.
    /// </summary>
    public MatterPaseProtocol(IMatterMessageCodec? codec = null)
    {
        _codec = codec ?? new MatterMessageCodec();
    }

    /// <summary>
    /// Uses the exchange that CreateDefaultExchange builds from the session's current counter.
    /// </summary>
    public PaseResult CreatePbkdfParamRequest(MatterSessionContext session, MatterSecurityContext context, CancellationToken cancellationToken)
    {
        return CreatePbkdfParamRequest(session, context, CreateDefaultExchange(session), cancellationToken);
    }

    public PaseResult CreatePbkdfParamRequest(MatterSessionContext session, MatterSecurityContext context, MatterExchangeContext exchange, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        Span<byte> buffer = stackalloc byte[64];
        var writer = new TlvWriter(buffer);

        // The request body is a TLV structure with context tag 0 set to 1000 and tag 1 set to 16.
        writer.BeginStructure();
        writer.WriteContextUInt(0, 1000);
        writer.WriteContextUInt(1, 16);
        writer.EndStructure();

        // Only the bytes the writer produced are framed, not the whole 64-byte buffer.
        byte[] wire = MatterSecureChannelEncoder.EncodeUnsecured(_codec, session, exchange, MatterSecureChannelProtocol.PbkdfParamRequestOpcode, buffer[..writer.WrittenCount]);
        // Records the requested iteration count; ProcessPbkdfParamResponse later overwrites this
        // key with the peer's value.
        var updatedMetadata = SecurityContextMetadata.Merge(context, ("pbkdf.iterations", 1000u));
        MatterSecurityContext updated = context with
        {
            SecurityMode = "PASE-PBKDF-REQUESTED",
            Metadata = updatedMetadata
        };

        return new PaseResult(session, updated, wire, false, "PBKDFParamRequest");
    }

    public PaseResult ProcessPbkdfParamResponse(MatterSessionContext session, MatterSecurityContext context, ReadOnlySpan<byte> response, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // An undecodable frame and a frame with any other opcode get the same error result, with
        // the context unchanged and no outgoing bytes.
        if (!MatterSecureChannelEncoder.TryDecodeApplicationPayload(_codec, response, out byte opcode, out ReadOnlySpan<byte> payload) ||
            opcode != MatterSecureChannelProtocol.PbkdfParamResponseOpcode)
        {
            return new PaseResult(session, context, ReadOnlyMemory<byte>.Empty, false, "PBKDFParamResponse", "Invalid PBKDF param response frame.");
        }

        var parsed = MatterPbkdf.ParsePbkdfParams(payload);
        uint iterations = parsed.Iterations;
        if (iterations < MinPbkdfIterations || iterations > MaxPbkdfIterations)
        {
            return new PaseResult(session, context, ReadOnlyMemory<byte>.Empty, false, "PBKDFParamResponse", "Invalid PBKDF iteration count.");
        }

        // Zero is the fallback passed in, so an absent passcode and an explicit zero are both
        // reported as not configured.
        uint passcode = SecurityContextMetadata.GetPasscode(context, 0u);
        if (passcode == 0u)
        {
            return new PaseResult(session, context, ReadOnlyMemory<byte>.Empty, false, "PBKDFParamResponse", "PASE passcode is not configured.");
        }

        byte[] salt = parsed.Salt;
        // The verifier values come from the passcode, the peer's salt and the peer's iteration
        // count, and are stored in metadata for the Pake steps.
        var derived = MatterSpake2Plus.DeriveVerifier(
            passcode,
            salt,
            (int)iterations);

        var updatedMetadata = SecurityContextMetadata.Merge(
            context,
            ("spake2.w0", derived.W0),
            ("spake2.w1", derived.W1),
            ("spake2.L", derived.L),
            ("pbkdf.salt", salt),
            ("pbkdf.iterations", iterations));

        // The salt is also stored as AttestationChallenge, which key confirmation and session-key
        // derivation read in later steps.
        MatterSecurityContext updatedContext = context with
        {
            AttestationChallenge = salt,
            SecurityMode = "PASE-PBKDF-ESTABLISHED",
            Metadata = updatedMetadata
        };

        return new PaseResult(session, updatedContext, ReadOnlyMemory<byte>.Empty, false, "PBKDFParamResponse");
    }

    public PaseResult CreatePasePake1(MatterSessionContext session, MatterSecurityContext context, CancellationToken cancellationToken)
        => CreatePasePake1(session, context, CreateDefaultExchange(session), cancellationToken);

    public PaseResult CreatePasePake1(MatterSessionContext session, MatterSecurityContext context, MatterExchangeContext exchange, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Needs spake2.w0, which ProcessPbkdfParamResponse stored.
        ulong w0 = SecurityContextMetadata.GetW0(context);
        Spake2Round1 round1 = MatterSpake2Plus.CreateRound1(w0);

        // The private value and pA are kept in metadata because ProcessPasePake2 needs both to
        // compute the shared secret and build the transcript.
        var updatedMetadata = SecurityContextMetadata.Merge(
            context,
            ("spake2.xPrivate", round1.XPrivate),
            ("spake2.pA", round1.PA));

        // pA is written under context tag 1 and, with the structure markers, has to fit this
        // 96-byte buffer.
        Span<byte> buffer = stackalloc byte[96];
        var writer = new TlvWriter(buffer);
        writer.BeginStructure();
        writer.WriteByteString(TlvTag.Context(1), round1.PA);
        writer.EndStructure();

        byte[] wire = MatterSecureChannelEncoder.EncodeUnsecured(
            _codec,
            session,
            exchange,
            MatterSecureChannelProtocol.PasePake1Opcode,
            buffer[..writer.WrittenCount]);

        // SecurityMode stays as it was; only the metadata changes in this step.
        return new PaseResult(session, context with { Metadata = updatedMetadata }, wire, false, "PASE_Pake1");
    }

    public PaseResult ProcessPasePake2(MatterSessionContext session, MatterSecurityContext context, ReadOnlySpan<byte> response, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (!MatterSecureChannelEncoder.TryDecodeApplicationPayload(_codec, response, out byte opcode, out ReadOnlySpan<byte> payload) ||
            opcode != MatterSecureChannelProtocol.PasePake2Opcode)
        {
            return new PaseResult(session, context, ReadOnlyMemory<byte>.Empty, false, "PASE_Pake2", "Invalid PASE_Pake2 frame.");
        }

        // Both pB (tag 1) and cB (tag 2) must be present and non-empty.
        if (!TryReadPake2(payload, out byte[] pB, out byte[] cB))
        {
            return new PaseResult(session, context, ReadOnlyMemory<byte>.Empty, false, "PASE_Pake2", "Invalid PASE_Pake2 TLV.");
        }

        ulong w0 = SecurityContextMetadata.GetW0(context);
        byte[] xPrivate = SecurityContextMetadata.GetByteArray(context, "spake2.xPrivate");
        byte[] pA = SecurityContextMetadata.GetByteArray(context, "spake2.pA");
        byte[] shared = MatterSpake2Plus.ComputeSharedSecret(xPrivate, w0, pB);

        // The transcript is pA followed by pB. With a 3-byte pA and a 2-byte pB it is 5 bytes,
        // with pB starting at offset 3. CreatePasePake3 builds it the same way.
        byte[] transcript = new byte[pA.Length + pB.Length];
        pA.CopyTo(transcript, 0);
        pB.CopyTo(transcript, pA.Length);
        byte[] expectedCa = MatterSpake2Plus.ComputeKeyConfirmation(
            shared,
            context.AttestationChallenge.Span,
            transcript,
            responder: true);

        // The fixed-time comparison takes the same time wherever the bytes differ. On a mismatch
        // nothing from this message is stored.
        if (!CryptographicOperations.FixedTimeEquals(expectedCa, cB))
        {
            return new PaseResult(session, context, ReadOnlyMemory<byte>.Empty, false, "PASE_Pake2", "PASE key confirmation mismatch.");
        }

        var updatedMetadata = SecurityContextMetadata.Merge(
            context,
            ("spake2.pB", pB),
            ("spake2.shared", shared));

        // The shared secret goes into both metadata and SharedSecret. CreatePasePake3 and
        // CreatePaseFinish read the field.
        MatterSecurityContext updatedContext = context with
        {
            SharedSecret = shared,
            SecurityMode = "PASE-PAKE2-PROCESSED",
            Metadata = updatedMetadata
        };

        return new PaseResult(session, updatedContext, ReadOnlyMemory<byte>.Empty, false, "PASE_Pake2");
    }

    public PaseResult CreatePasePake3(MatterSessionContext session, MatterSecurityContext context, CancellationToken cancellationToken)
        => CreatePasePake3(session, context, CreateDefaultExchange(session), cancellationToken);

    public PaseResult CreatePasePake3(MatterSessionContext session, MatterSecurityContext context, MatterExchangeContext exchange, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Reads pA and pB stored by the Pake1 and Pake2 steps, and the shared secret that
        // ProcessPasePake2 set.
        byte[] pA = SecurityContextMetadata.GetByteArray(context, "spake2.pA");
        byte[] pB = SecurityContextMetadata.GetByteArray(context, "spake2.pB");
        ReadOnlySpan<byte> shared = context.SharedSecret.Span;

        byte[] transcript = new byte[pA.Length + pB.Length];
        pA.CopyTo(transcript, 0);
        pB.CopyTo(transcript, pA.Length);
        // Leaves the responder argument at its default, whereas ProcessPasePake2 passes responder:
        // true for the value it expects from the peer.
        byte[] cA = MatterSpake2Plus.ComputeKeyConfirmation(shared, context.AttestationChallenge.Span, transcript);

        Span<byte> buffer = stackalloc byte[64];
        var writer = new TlvWriter(buffer);
        writer.BeginStructure();
        writer.WriteByteString(TlvTag.Context(1), cA);
        writer.EndStructure();

        byte[] wire = MatterSecureChannelEncoder.EncodeUnsecured(
            _codec,
            session,
            exchange,
            MatterSecureChannelProtocol.PasePake3Opcode,
            buffer[..writer.WrittenCount]);

        // The context is returned unchanged; this step only produces a frame.
        return new PaseResult(session, context, wire, false, "PASE_Pake3");
    }

    public PaseResult CreatePaseFinish(MatterSessionContext session, MatterSecurityContext context, CancellationToken cancellationToken)
        => CreatePaseFinish(session, context, CreateDefaultExchange(session), cancellationToken);

    public PaseResult CreatePaseFinish(MatterSessionContext session, MatterSecurityContext context, MatterExchangeContext exchange, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // The key is derived from the shared secret and the salt held in AttestationChallenge, so
        // both earlier steps must have succeeded.
        byte[] sessionKey = MatterSpake2Plus.DeriveCommissionerSessionKey(context.SharedSecret.Span, context.AttestationChallenge.Span);

        // The payload is an empty TLV structure, and only its written bytes are framed.
        Span<byte> empty = stackalloc byte[16];
        var writer = new TlvWriter(empty);
        writer.BeginStructure();
        writer.EndStructure();

        byte[] wire = MatterSecureChannelEncoder.EncodeUnsecured(
            _codec,
            session,
            exchange,
            MatterSecureChannelProtocol.PaseFinishOpcode,
            empty[..writer.WrittenCount]);

        // The key is set on both records, and the session counter advances by one, so 5 becomes 6.
        // The result flag is true in this step and false in every other step of this class.
        MatterSessionContext updatedSession = session with { SessionKey = sessionKey, MessageCounter = session.MessageCounter + 1 };
        MatterSecurityContext updatedContext = context with
        {
            SessionKey = sessionKey,
            SecurityMode = "PASE-ESTABLISHED"
        };

        return new PaseResult(updatedSession, updatedContext, wire, true, "PASE_Finish");
    }

    /// <summary>
    /// Runs the Pake1 step with the default exchange.
    /// </summary>
    public PaseResult CreatePaseStep1(MatterSessionContext session, MatterSecurityContext context, CancellationToken cancellationToken)
        => CreatePasePake1(session, context, CreateDefaultExchange(session), cancellationToken);

    /// <summary>
    /// Forwards directly to ProcessPasePake2.
    /// </summary>
    public PaseResult ProcessPaseStep2(MatterSessionContext session, MatterSecurityContext context, ReadOnlySpan<byte> response, CancellationToken cancellationToken)
        => ProcessPasePake2(session, context, response, cancellationToken);

    /// <summary>
    /// Every default exchange uses id 1, the secure-channel protocol, the Pake1 opcode and the
    /// initiator role, whichever step calls it. The message counter is taken from the session as it
    /// stands at call time.
    /// </summary>
    private static MatterExchangeContext CreateDefaultExchange(MatterSessionContext session)
        => new(
            ExchangeId: 1,
            ProtocolId: MatterSecureChannelProtocol.ProtocolId,
            Opcode: MatterSecureChannelProtocol.PasePake1Opcode,
            MessageCounter: session.MessageCounter,
            IsInitiator: true);

    /// <summary>
    /// The outputs start as empty arrays, so a failed parse still leaves them non-null.
    /// </summary>
    private static bool TryReadPake2(ReadOnlySpan<byte> payload, out byte[] pB, out byte[] cB)
    {
        pB = [];
        cB = [];
        // The reader works on a copy of the payload as an array.
        var reader = new TlvReader(payload.ToArray());
        TlvElement element = default;
        // The first element must open a structure; anything else fails at once.
        if (!reader.TryRead(out element) || element.ElementType != TlvElementType.Structure)
        {
            return false;
        }

        // Reading stops at the end-of-container marker or when no element remains. A repeated tag
        // overwrites the earlier value, so the last one wins.
        while (reader.TryRead(out element))
        {
            if (element.ElementType == TlvElementType.EndOfContainer)
            {
                break;
            }

            // Elements without a context tag are skipped, and so are context tags other than 1 and
            // 2.
            if (element.Tag.Control != TlvTagControl.ContextSpecific)
            {
                continue;
            }

            if (element.Tag.Value == 1)
            {
                pB = element.Value.ToArray();
            }
            else if (element.Tag.Value == 2)
            {
                cB = element.Value.ToArray();
            }
        }

        // If pB or cB is missing or empty, the parse fails.
        return pB.Length > 0 && cB.Length > 0;
    }

}
