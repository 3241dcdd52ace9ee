/*
 * Implements the codec by nesting a protocol header inside a packet header and encrypting the
 * protocol part for secured sessions. Decoding runs in a fixed order. First the packet header is
 * split off and its bytes kept as authenticated data. Next the rest is decrypted when the header
 * marks the session as secured. Only then is the protocol header parsed. The interface members
 * forward to the public overloads, and the raw-field overload builds a context before encoding.
 */
using System;
using MatterBridge.Core.Models;
using MatterBridge.Protocol.Encoding;

namespace MatterBridge.Protocol.Codecs;

public sealed partial class MatterMessageCodec : IMatterMessageCodec
{
    byte[] IMatterMessageCodec.EncodeMessage(in MatterMessageContext context, ReadOnlySpan<byte> payload)
    {
        return EncodeMessage(context, payload);
    }

    int IMatterMessageCodec.EncodeMessage(in MatterMessageContext context, ReadOnlySpan<byte> payload, Span<byte> destination)
    {
        return EncodeMessage(context, payload, destination);
    }

    public byte[] EncodeMessage(in MatterMessageContext context, ReadOnlySpan<byte> payload)
    {
        // The scratch buffer is 128 bytes plus the payload plus the 16-byte MIC, and the encoded
        // output must fit in it. Only the written prefix is copied out, so the result has exact
        // length.
        byte[] allocated = new byte[128 + payload.Length + MatterPacketHeaderCodec.MicSize];
        int written = EncodeMessage(context, payload, allocated);
        return allocated.AsSpan(0, written).ToArray();
    }

    public byte[] EncodeMessage(
        uint sessionId,
        uint messageCounter,
        ushort exchangeId,
        uint protocolId,
        byte opcode,
        byte flags,
        ReadOnlySpan<byte> payload)
    {
        // The cast keeps only the low 16 bits of sessionId, so 0x10005 becomes 5. The key is
        // empty, the same counter feeds session and exchange, and flags become the exchange's
        // PayloadFlags.
        MatterMessageContext context = new(
            Session: new MatterSessionContext(
                SessionId: (ushort)sessionId,
                MessageCounter: messageCounter,
                SessionKey: ReadOnlyMemory<byte>.Empty,
                LocalNodeId: 0,
                PeerNodeId: 0,
                CreatedAt: DateTimeOffset.UtcNow),
            Exchange: new MatterExchangeContext(
                ExchangeId: exchangeId,
                ProtocolId: protocolId,
                Opcode: opcode,
                MessageCounter: messageCounter,
                IsInitiator: true,
                PayloadFlags: flags),
            null,
            DateTimeOffset.UtcNow,
            0,
            0,
            null);
        return EncodeMessage(context, payload);
    }

    public bool TryDecodeMessage(ReadOnlySpan<byte> message, out MatterDecodedMessage decodedMessage)
    {
        return TryDecodeMessage(message, ReadOnlySpan<byte>.Empty, out decodedMessage);
    }

    public bool TryDecodeMessage(ReadOnlySpan<byte> message, ReadOnlySpan<byte> sessionKey, out MatterDecodedMessage decodedMessage)
    {
        decodedMessage = null!;

        if (!MatterPacketHeaderCodec.TryDecode(message, out MatterPacketHeader packetHeader, out ReadOnlySpan<byte> payload, out ReadOnlySpan<byte> aad))
            return false;

        ReadOnlySpan<byte> protocolPayload = payload;

        // A secured packet needs a key and a payload of at least 16 bytes, the MIC length;
        // otherwise decoding returns false rather than throwing.
        if (MatterPacketHeaderCodec.IsEncrypted(packetHeader.SessionId, packetHeader.SecurityFlags))
        {
            if (sessionKey.Length < MatterPacketHeaderCodec.MicSize)
                return false;

            if (payload.Length < MatterPacketHeaderCodec.MicSize)
                return false;

            // The plaintext is the payload minus its trailing MIC, so a 40-byte payload gives 24
            // bytes. A missing source node id enters the nonce as 0.
            byte[] plaintextBuffer = new byte[payload.Length - MatterPacketHeaderCodec.MicSize];
            if (!MatterSecureMessaging.TryDecryptPayload(
                    sessionKey,
                    packetHeader.SecurityFlags,
                    packetHeader.MessageCounter,
                    packetHeader.SourceNodeId ?? 0,
                    aad,
                    payload,
                    plaintextBuffer))
            {
                return false;
            }

            protocolPayload = plaintextBuffer;
        }

        if (!MatterProtocolHeaderCodec.TryDecode(protocolPayload, out MatterProtocolHeader protocolHeader, out ReadOnlySpan<byte> applicationPayload))
            return false;

        // The payload is copied because the span points into the caller's message or the local
        // plaintext buffer.
        decodedMessage = new MatterDecodedMessage(
            SessionId: packetHeader.SessionId,
            MessageCounter: packetHeader.MessageCounter,
            ExchangeId: protocolHeader.ExchangeId,
            ProtocolId: protocolHeader.ProtocolId,
            Opcode: protocolHeader.Opcode,
            PayloadFlags: protocolHeader.ExchangeFlags,
            AckMessageCounter: protocolHeader.AckMessageCounter,
            SecurityFlags: packetHeader.SecurityFlags,
            MessageFlags: packetHeader.MessageFlags,
            Payload: applicationPayload.ToArray());
        return true;
    }

    /// <summary>
    /// An initiator sets 0x01 and a present ack counter sets 0x02. Bit 0x04 or 0x08 of PayloadFlags
    /// sets 0x04. An initiator with PayloadFlags 0x08 and no ack gives 0x05.
    /// </summary>
    private static byte BuildExchangeFlags(in MatterMessageContext context)
    {
        byte flags = 0;
        if (context.Exchange.IsInitiator)
            flags |= 0x01;

        if (context.Exchange.AckMessageCounter is not null)
            flags |= 0x02;

        if ((context.Exchange.PayloadFlags & 0x0C) != 0)
            flags |= 0x04;

        return flags;
    }

    /// <summary>
    /// Needs a key of at least 16 bytes and a session IsEncrypted reports as secured, so an empty
    /// key never selects encryption.
    /// </summary>
    private static bool ShouldEncrypt(in MatterMessageContext context)
    {
        return context.Session.SessionKey.Length >= MatterPacketHeaderCodec.MicSize
            && MatterPacketHeaderCodec.IsEncrypted(context.Session.SessionId, context.SecurityFlags);
    }
}
