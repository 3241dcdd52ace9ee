/*
 * Defines the packet and protocol header records and the codec for the outer packet header. The
 * packet header is little-endian: a flags byte, a two-byte session id, a security flags byte and a
 * four-byte counter, 8 bytes in all. After these come an optional 8-byte source node id and a
 * destination chosen by the low two flag bits. That destination is absent, an 8-byte node id or a
 * 2-byte group id. Decoding hands back the header bytes separately so they can authenticate the
 * decrypted payload.
 */
using System;
using System.Buffers.Binary;
using MatterBridge.Protocol.Messages;

namespace MatterBridge.Protocol.Encoding;

public readonly record struct MatterPacketHeader(
    byte MessageFlags,
    ushort SessionId,
    byte SecurityFlags,
    uint MessageCounter,
    ulong? SourceNodeId,
    ulong? DestinationNodeId,
    ushort? DestinationGroupId);

public readonly record struct MatterProtocolHeader(
    byte ExchangeFlags,
    byte Opcode,
    ushort ExchangeId,
    ushort ProtocolId,
    ushort? VendorId,
    uint? AckMessageCounter);

/// <summary>
/// Bits of the protocol header's exchange flags byte; the protocol header codec tests 0x10 for a
/// vendor id and 0x02 for an ack counter.
/// </summary>
[Flags]
public enum MatterExchangeHeaderFlags : byte
{
    Initiator = 0x01,
    Ack = 0x02,
    Reliable = 0x04,
    SecuredExtensions = 0x08,
    VendorPresent = 0x10
}

internal static class MatterPacketHeaderCodec
{
    public const int MicSize = 16;

    /// <summary>
    /// Writes the header, then the payload, and returns the total length. An optional field is
    /// written only when its flag bit is set and its value is non-null, but the flags byte goes out
    /// unchanged. Callers must keep flags and values consistent for the packet to decode, and size
    /// destination to fit, since nothing is checked.
    /// </summary>
    public static int Encode(Span<byte> destination, in MatterPacketHeader header, ReadOnlySpan<byte> payload)
    {
        int offset = 0;

        destination[offset++] = header.MessageFlags;

        BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(offset, 2), header.SessionId);
        offset += 2;

        destination[offset++] = header.SecurityFlags;

        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(offset, 4), header.MessageCounter);
        offset += 4;

        if ((header.MessageFlags & MatterPacketMessageFlags.SourceNodeIdPresent) != 0 && header.SourceNodeId is not null)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(offset, 8), header.SourceNodeId.Value);
            offset += 8;
        }

        int destinationSize = header.MessageFlags & MatterPacketMessageFlags.DestinationSizeMask;
        if (destinationSize == MatterPacketMessageFlags.DestinationSizeNodeId64 && header.DestinationNodeId is not null)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(offset, 8), header.DestinationNodeId.Value);
            offset += 8;
        }
        else if (destinationSize == MatterPacketMessageFlags.DestinationSizeGroupId16 && header.DestinationGroupId is not null)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(offset, 2), header.DestinationGroupId.Value);
            offset += 2;
        }

        payload.CopyTo(destination[offset..]);
        offset += payload.Length;

        return offset;
    }

    /// <summary>
    /// Rejects packets under the fixed 8 bytes and any optional field running past the end; flags
    /// 0x05 need 8 + 8 + 8 = 24 header bytes.
    /// </summary>
    public static bool TryDecode(ReadOnlySpan<byte> packet, out MatterPacketHeader header, out ReadOnlySpan<byte> payload, out ReadOnlySpan<byte> additionalAuthenticatedData)
    {
        header = default;
        payload = default;
        additionalAuthenticatedData = default;

        if (packet.Length < 8)
            return false;

        int offset = 0;
        byte messageFlags = packet[offset++];
        ushort sessionId = BinaryPrimitives.ReadUInt16LittleEndian(packet.Slice(offset, 2));
        offset += 2;
        byte securityFlags = packet[offset++];
        uint messageCounter = BinaryPrimitives.ReadUInt32LittleEndian(packet.Slice(offset, 4));
        offset += 4;

        ulong? sourceNodeId = null;
        if ((messageFlags & MatterPacketMessageFlags.SourceNodeIdPresent) != 0)
        {
            if (offset + 8 > packet.Length)
                return false;

            sourceNodeId = BinaryPrimitives.ReadUInt64LittleEndian(packet.Slice(offset, 8));
            offset += 8;
        }

        ulong? destinationNodeId = null;
        ushort? destinationGroupId = null;
        int destinationSize = messageFlags & MatterPacketMessageFlags.DestinationSizeMask;

        if (destinationSize == MatterPacketMessageFlags.DestinationSizeNodeId64)
        {
            if (offset + 8 > packet.Length)
                return false;

            destinationNodeId = BinaryPrimitives.ReadUInt64LittleEndian(packet.Slice(offset, 8));
            offset += 8;
        }
        else if (destinationSize == MatterPacketMessageFlags.DestinationSizeGroupId16)
        {
            if (offset + 2 > packet.Length)
                return false;

            destinationGroupId = BinaryPrimitives.ReadUInt16LittleEndian(packet.Slice(offset, 2));
            offset += 2;
        }

        header = new MatterPacketHeader(messageFlags, sessionId, securityFlags, messageCounter, sourceNodeId, destinationNodeId, destinationGroupId);
        // The whole header read so far is the authenticated data; the remainder, including any
        // trailing MIC, is the payload.
        additionalAuthenticatedData = packet[..offset];
        payload = packet[offset..];
        return true;
    }

    /// <summary>
    /// The version goes in the high nibble and only the low two bits of destinationSize are kept.
    /// Version 1 with a source node id and size 1 gives 0x15.
    /// </summary>
    public static byte BuildMessageFlags(byte version, bool sourceNodeIdPresent, byte destinationSize)
    {
        byte flags = (byte)(version << MatterPacketMessageFlags.VersionShift);
        if (sourceNodeIdPresent)
            flags |= MatterPacketMessageFlags.SourceNodeIdPresent;
        flags |= (byte)(destinationSize & MatterPacketMessageFlags.DestinationSizeMask);
        return flags;
    }

    /// <summary>
    /// Only session 0 with session type 0 counts as unsecured; a nonzero type or any other session
    /// id means secured.
    /// </summary>
    public static bool IsEncrypted(ushort sessionId, byte securityFlags)
    {
        return (securityFlags & MatterPacketSecurityFlags.SessionTypeMask) != 0 || sessionId != MatterSessionIds.Unsecured;
    }
}
