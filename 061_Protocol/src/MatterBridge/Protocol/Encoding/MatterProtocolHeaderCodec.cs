/*
 * Encodes and decodes the protocol header carried in the packet payload, after decryption for
 * secured packets. Its fixed little-endian part is exchange flags, opcode, a two-byte exchange id
 * and a two-byte protocol id, 6 bytes in all. Bit 0x10 adds a two-byte vendor id and bit 0x02 adds
 * a four-byte ack counter, in that order. Whatever follows is the application payload.
 */
using System;
using System.Buffers.Binary;

namespace MatterBridge.Protocol.Encoding;

internal static class MatterProtocolHeaderCodec
{
    /// <summary>
    /// A field is written only when both its flag bit and its value are present. Lengths are not
    /// checked, so destination must fit the output and the flag byte must match the values
    /// supplied.
    /// </summary>
    public static int Encode(Span<byte> destination, in MatterProtocolHeader header, ReadOnlySpan<byte> applicationPayload)
    {
        int offset = 0;
        destination[offset++] = header.ExchangeFlags;
        destination[offset++] = header.Opcode;
        BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(offset, 2), header.ExchangeId);
        offset += 2;
        BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(offset, 2), header.ProtocolId);
        offset += 2;

        if ((header.ExchangeFlags & 0x10) != 0 && header.VendorId is not null)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(offset, 2), header.VendorId.Value);
            offset += 2;
        }

        if ((header.ExchangeFlags & 0x02) != 0 && header.AckMessageCounter is not null)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(offset, 4), header.AckMessageCounter.Value);
            offset += 4;
        }

        applicationPayload.CopyTo(destination[offset..]);
        offset += applicationPayload.Length;
        return offset;
    }

    /// <summary>
    /// Flags 0x12 make the header 6 + 2 + 4 = 12 bytes. Input shorter than its flags announce
    /// returns false, and the application payload slices the input without copying.
    /// </summary>
    public static bool TryDecode(ReadOnlySpan<byte> payload, out MatterProtocolHeader header, out ReadOnlySpan<byte> applicationPayload)
    {
        header = default;
        applicationPayload = default;

        if (payload.Length < 6)
            return false;

        int offset = 0;
        byte exchangeFlags = payload[offset++];
        byte opcode = payload[offset++];
        ushort exchangeId = BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(offset, 2));
        offset += 2;
        ushort protocolId = BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(offset, 2));
        offset += 2;

        ushort? vendorId = null;
        if ((exchangeFlags & 0x10) != 0)
        {
            if (offset + 2 > payload.Length)
                return false;

            vendorId = BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(offset, 2));
            offset += 2;
        }

        uint? ackCounter = null;
        if ((exchangeFlags & 0x02) != 0)
        {
            if (offset + 4 > payload.Length)
                return false;

            ackCounter = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(offset, 4));
            offset += 4;
        }

        header = new MatterProtocolHeader(exchangeFlags, opcode, exchangeId, protocolId, vendorId, ackCounter);
        applicationPayload = payload[offset..];
        return true;
    }
}
