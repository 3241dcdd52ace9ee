/*
 * Encodes Matter TLV into a caller-supplied span, appending at _offset and throwing
 * InvalidOperationException when the span is too small. Every element goes through WriteControl,
 * which builds the control byte with TlvControlByte, checks room for it and the tag, then writes
 * the tag. Value bytes follow, each chunk checked by EnsureCapacity before it is written. Begin
 * methods and EndStructure keep a depth count, so no more end markers can be written than
 * containers were opened. Integers and length prefixes use the smallest width that fits.
 */
using MatterBridge.Tlv.Models;

namespace MatterBridge.Tlv;

/// <summary>
/// Matter/CHIP TLV writer ref struct.
/// </summary>
public ref struct TlvWriter
{
    private Span<byte> _buffer;
    private int _offset;
    /// <summary>
    /// Open containers: each Begin method increments it and EndStructure decrements it.
    /// </summary>
    private int _containerDepth;

    /// <summary>
    /// Initializes a new instance of the <see cref="TlvWriter"/> struct.
    /// </summary>
    public TlvWriter(Span<byte> buffer)
    {
        _buffer = buffer;
        _offset = 0;
        _containerDepth = 0;
    }

    /// <summary>Total number of bytes written.</summary>
    public int WrittenCount => _offset;

    /// <summary>
    /// Opens an anonymous structure container.
    /// </summary>
    public void BeginStructure()
    {
        // Containers opened here always carry an anonymous tag; only BeginList accepts another
        // tag.
        WriteControl(TlvElementType.Structure, TlvTag.Anonymous);
        _containerDepth++;
    }

    /// <summary>
    /// Opens an anonymous array container.
    /// </summary>
    public void BeginArray()
    {
        WriteControl(TlvElementType.Array, TlvTag.Anonymous);
        _containerDepth++;
    }

    /// <summary>
    /// Opens an anonymous list container.
    /// </summary>
    public void BeginList()
    {
        BeginList(TlvTag.Anonymous);
    }

    /// <summary>
    /// Opens a list container with the given tag.
    /// </summary>
    public void BeginList(TlvTag tag)
    {
        WriteControl(TlvElementType.List, tag);
        _containerDepth++;
    }

    /// <summary>
    /// Closes the current container using the Matter EndOfContainer element representation.
    /// </summary>
    public void EndStructure()
    {
        // Closes whichever container was opened last, whether structure, array or list, with
        // control byte 0x18; only the count is checked, not the kind.
        if (_containerDepth == 0)
        {
            throw new InvalidOperationException("No open structure to close.");
        }

        WriteControl(TlvElementType.EndOfContainer, TlvTag.Anonymous);
        _containerDepth--;
    }

    /// <summary>
    /// Writes a boolean element.
    /// </summary>
    public void WriteBoolean(TlvTag tag, bool value)
    {
        // The boolean rides in the size field, so an anonymous tag gives control 0x08 for false
        // and 0x09 for true; no value bytes follow.
        WriteControl(TlvElementType.Boolean, tag, value ? 1 : 0);
    }

    /// <summary>
    /// Writes a null element.
    /// </summary>
    public void WriteNull(TlvTag tag)
    {
        WriteControl(TlvElementType.Null, tag);
    }

    /// <summary>
    /// Writes an unsigned integer using the minimal encoding width.
    /// </summary>
    public void WriteUInt32(TlvTag tag, uint value)
    {
        // Example: context tag 1 with value 300 needs 2 bytes and size field 1, giving control
        // 0x25, tag 01, then value 2C 01.
        var byteCount = TlvControlByte.GetMinimumBytesForUInt(value);
        WriteControl(TlvElementType.UnsignedInt, tag, TlvControlByte.GetValueSizeFieldForInteger(byteCount));
        // Room for the value is checked separately, after the control byte and tag are already in
        // the buffer.
        EnsureCapacity(byteCount);
        WriteIntegerBytes(value, byteCount);
    }

    /// <summary>
    /// Writes a UTF-8 string.
    /// </summary>
    public void WriteString(TlvTag tag, string value)
    {
        // A null string throws ArgumentNullException before anything is written.
        ArgumentNullException.ThrowIfNull(value);
        // The UTF-8 byte count, not the character count, sets the prefix width and the payload
        // size.
        var utf8Length = System.Text.Encoding.UTF8.GetByteCount(value);
        // Strings of 0-3 bytes take a 1-byte length prefix (size field 0); an empty
        // string writes only the header, tag and a zero length.
        if (utf8Length <= 3)
        {
            WriteControl(TlvElementType.Utf8String, tag, 0);
            WriteVariableLengthPrefix(utf8Length, 0);
            if (utf8Length > 0)
            {
                EnsureCapacity(utf8Length);
                System.Text.Encoding.UTF8.GetBytes(value, _buffer.Slice(_offset, utf8Length));
                _offset += utf8Length;
            }

            return;
        }

        // Size field 0, 1 or 2 gives a 1-, 2- or 4-byte length prefix; for example, 300 bytes
        // gives size field 1 and prefix 2C 01.
        var prefixSize = utf8Length <= byte.MaxValue ? 0 : utf8Length <= ushort.MaxValue ? 1 : 2;
        WriteControl(TlvElementType.Utf8String, tag, prefixSize);
        WriteVariableLengthPrefix(utf8Length, prefixSize);
        EnsureCapacity(utf8Length);
        System.Text.Encoding.UTF8.GetBytes(value, _buffer.Slice(_offset, utf8Length));
        _offset += utf8Length;
    }

    /// <summary>
    /// Writes a byte string.
    /// </summary>
    public void WriteByteString(TlvTag tag, ReadOnlySpan<byte> value)
    {
        // Same rule as strings: 0-3 bytes take a 1-byte length prefix.
        if (value.Length <= 3)
        {
            WriteControl(TlvElementType.ByteString, tag, 0);
            WriteVariableLengthPrefix(value.Length, 0);
            if (value.Length > 0)
            {
                EnsureCapacity(value.Length);
                // CopyTo targets the rest of the buffer, which EnsureCapacity has just shown is
                // long enough.
                value.CopyTo(_buffer.Slice(_offset));
                _offset += value.Length;
            }

            return;
        }

        // Same widths as WriteString: byte strings over 65535 bytes get a 4-byte prefix.
        var prefixSize = value.Length <= byte.MaxValue ? 0 : value.Length <= ushort.MaxValue ? 1 : 2;
        WriteControl(TlvElementType.ByteString, tag, prefixSize);
        WriteVariableLengthPrefix(value.Length, prefixSize);
        EnsureCapacity(value.Length);
        value.CopyTo(_buffer.Slice(_offset));
        _offset += value.Length;
    }

    /// <summary>
    /// Writes a context-tagged UInt32 element.
    /// </summary>
    public void WriteContextUInt(byte contextTag, uint value)
    {
        // Context tags are one byte, so contextTag needs no range check.
        WriteUInt32(TlvTag.Context(contextTag), value);
    }

    private void WriteControl(TlvElementType elementType, TlvTag tag, int valueSizeField = 0)
    {
        // Tag control goes in bits 7-5 and the type plus size field below; ContextSpecific,
        // UnsignedInt and size 0 give (1 << 5) | 0x04 = 0x24.
        var control = TlvControlByte.Build(elementType, valueSizeField, tag.Control);
        var tagLength = GetTagLength(tag.Control);
        // The header and tag are checked together, so WriteTagValue writes without its own bounds
        // checks.
        EnsureCapacity(1 + tagLength);

        _buffer[_offset++] = control;

        WriteTagValue(tag);
    }

    private void WriteIntegerBytes(ulong value, int byteCount)
    {
        // Little-endian: byte i holds bits 8i to 8i+7, so 300 in two bytes gives 2C then 01.
        for (var i = 0; i < byteCount; i++)
        {
            _buffer[_offset++] = (byte)((value >> (8 * i)) & 0xFF);
        }
    }

    /// <summary>
    /// sizeField 0, 1 or 2 writes the length in 1, 2 or 4 little-endian bytes; no caller passes 3,
    /// and any other value throws.
    /// </summary>
    private void WriteVariableLengthPrefix(int length, int sizeField)
    {
        switch (sizeField)
        {
            case 0:
                EnsureCapacity(1);
                _buffer[_offset++] = (byte)length;
                break;
            case 1:
                EnsureCapacity(2);
                System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(_buffer.Slice(_offset, 2), (ushort)length);
                _offset += 2;
                break;
            case 2:
                EnsureCapacity(4);
                System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(_buffer.Slice(_offset, 4), (uint)length);
                _offset += 4;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(sizeField));
        }
    }

    /// <summary>
    /// Throws when the next bytes would run past the span, leaving _offset unchanged.
    /// </summary>
    private void EnsureCapacity(int bytes)
    {
        if (_offset + bytes > _buffer.Length)
        {
            throw new InvalidOperationException("Insufficient TLV output buffer size.");
        }
    }

    /// <summary>
    /// Must agree with WriteTagValue and the reader's TryReadTag so that encoded lengths match what
    /// is read back.
    /// </summary>
    private static int GetTagLength(TlvTagControl control)
    {
        return control switch
        {
            TlvTagControl.Anonymous => 0,
            TlvTagControl.ContextSpecific => 1,
            TlvTagControl.CommonProfile2Bytes or TlvTagControl.ImplicitProfile2Bytes => 2,
            TlvTagControl.CommonProfile4Bytes or TlvTagControl.ImplicitProfile4Bytes => 4,
            TlvTagControl.FullyQualified6Bytes => 6,
            TlvTagControl.FullyQualified8Bytes => 8,
            _ => throw new InvalidOperationException($"Unsupported tag control '{control}'.")
        };
    }

    /// <summary>
    /// Checked casts throw OverflowException when a tag value is wider than its encoding, such as a
    /// ContextSpecific tag of 300; by then the control byte is already written.
    /// </summary>
    private void WriteTagValue(TlvTag tag)
    {
        switch (tag.Control)
        {
            case TlvTagControl.Anonymous:
                break;
            case TlvTagControl.ContextSpecific:
                _buffer[_offset++] = checked((byte)tag.Value);
                break;
            case TlvTagControl.CommonProfile2Bytes:
            case TlvTagControl.ImplicitProfile2Bytes:
                System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(_buffer.Slice(_offset, 2), checked((ushort)tag.Value));
                _offset += 2;
                break;
            case TlvTagControl.CommonProfile4Bytes:
            case TlvTagControl.ImplicitProfile4Bytes:
                System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(_buffer.Slice(_offset, 4), tag.Value);
                _offset += 4;
                break;
            case TlvTagControl.FullyQualified6Bytes:
                // Fully qualified forms write zeros in the leading four (or six) bytes and put the
                // tag value in the last two, the layout TryReadTag reads back.
                _buffer.Slice(_offset, 4).Clear();
                System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(_buffer.Slice(_offset + 4, 2), checked((ushort)tag.Value));
                _offset += 6;
                break;
            case TlvTagControl.FullyQualified8Bytes:
                _buffer.Slice(_offset, 6).Clear();
                System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(_buffer.Slice(_offset + 6, 2), checked((ushort)tag.Value));
                _offset += 8;
                break;
            default:
                throw new InvalidOperationException($"Unsupported tag control '{tag.Control}'.");
        }
    }
}
