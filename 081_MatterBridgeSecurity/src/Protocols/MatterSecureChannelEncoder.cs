/*
 * Wraps and unwraps secure-channel protocol messages through an IMatterMessageCodec.
 * EncodeUnsecured stamps copies of the session and exchange contexts with session ID 0, the
 * secure-channel protocol ID and the opcode before encoding. TryDecodeApplicationPayload decodes a
 * wire message and accepts it only if it carries that protocol ID.
 */
using System;
using MatterBridge.Core.Models;
using MatterBridge.Protocol.Codecs;
using MatterBridge.Protocol.Messages;

namespace MatterBridge.Security.Protocols;

internal static class MatterSecureChannelEncoder
{
    public static byte[] EncodeUnsecured(
        IMatterMessageCodec codec,
        MatterSessionContext session,
        MatterExchangeContext exchange,
        byte opcode,
        ReadOnlySpan<byte> tlvPayload)
    {
        ArgumentNullException.ThrowIfNull(codec);

        // The with expressions produce copies, so the caller's session and exchange contexts stay
        // unchanged.
        MatterSessionContext updatedSession = session with
        {
            SessionId = 0 // Unsecured session must be 0
        };

        MatterExchangeContext updatedExchange = exchange with
        {
            ProtocolId = MatterSecureChannelProtocol.ProtocolId,
            Opcode = opcode
        };

        var message = new MatterMessageContext(
            Session: updatedSession,
            Exchange: updatedExchange,
            Security: null!,
            CreatedAt: DateTimeOffset.UtcNow, MessageFlags: 0, SecurityFlags: 0);

        return codec.EncodeMessage(ref message, tlvPayload);
    }

    public static bool TryDecodeApplicationPayload(
        IMatterMessageCodec codec,
        ReadOnlySpan<byte> wireMessage,
        out byte opcode,
        out ReadOnlySpan<byte> tlvPayload)
    {
        opcode = 0;
        tlvPayload = ReadOnlySpan<byte>.Empty;

        if (!codec.TryDecodeMessage(wireMessage, out MatterDecodedMessage decoded))
        {
            return false;
        }

        if (decoded.ProtocolId != MatterSecureChannelProtocol.ProtocolId)
        {
            return false;
        }

        opcode = decoded.Opcode;
        // The returned span views the decoded payload's memory. On any failure the opcode stays 0
        // and the payload stays empty.
        tlvPayload = decoded.Payload.Span;
        return true;
    }
}
