using System;
using MatterBridge.Core.Models;
using MatterBridge.Protocol.Encoding;

namespace MatterBridge.Protocol.Codecs;

public sealed partial class MatterMessageCodec
{
    /// <summary>
    /// Writes packet header, protocol header and payload into <paramref name="destination"/>;
    /// the protocol part is encrypted (AES-CCM, packet header as AAD) when <see cref="ShouldEncrypt"/> holds.
    /// </summary>
    public int EncodeMessage(in MatterMessageContext context, ReadOnlySpan<byte> payload, Span<byte> destination)
    {
        // A local node id of 0 means "no source node": the flag bit and the optional field are
        // both left out, and 0 is what goes into the nonce below.
        ulong sourceNodeId = context.Session.LocalNodeId;
        MatterPacketHeader packetHeader = new(
            MatterPacketHeaderCodec.BuildMessageFlags(0, sourceNodeId != 0, 0),
            context.Session.SessionId,
            context.SecurityFlags,
            context.Exchange.MessageCounter,
            sourceNodeId != 0 ? sourceNodeId : null,
            null,
            null);
        MatterProtocolHeader protocolHeader = new(
            BuildExchangeFlags(context),
            context.Exchange.Opcode,
            context.Exchange.ExchangeId,
            (ushort)context.Exchange.ProtocolId,
            null,
            context.Exchange.AckMessageCounter);

        // 16 bytes of room for the protocol header ahead of the payload.
        byte[] protocolBuffer = new byte[16 + payload.Length];
        int protocolLength = MatterProtocolHeaderCodec.Encode(protocolBuffer, protocolHeader, payload);
        // The packet header is written first because its encoded bytes are the associated data
        // that encryption authenticates. Reordering would authenticate bytes that are never sent.
        int headerLength = MatterPacketHeaderCodec.Encode(destination, packetHeader, ReadOnlySpan<byte>.Empty);
        ReadOnlySpan<byte> body = protocolBuffer.AsSpan(0, protocolLength);

        if (ShouldEncrypt(context))
        {
            body = MatterSecureMessaging.EncryptPayload(
                context.Session.SessionKey.Span,
                context.SecurityFlags,
                context.Exchange.MessageCounter,
                sourceNodeId,
                destination[..headerLength],
                body);
        }

        // The body follows the header directly, so destination must hold both.
        body.CopyTo(destination[headerLength..]);
        return headerLength + body.Length;
    }
}
