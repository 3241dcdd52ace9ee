/*
 * Decodes Matter TLV forward from a single cursor, one element per TryRead call, slicing values
 * out of the borrowed buffer without copying, except booleans. Container starts and end markers
 * come back as ordinary elements. EnterContainer and ExitContainer only keep a depth count, capped
 * at 32, and rely on the last element TryRead recorded. SkipCurrentElement uses that same record
 * to consume a whole container.
 */
using MatterBridge.Tlv.Models;

namespace MatterBridge.Tlv;

/// <summary>
/// Matter/CHIP TLV reader ref struct.
/// </summary>
public ref struct TlvReader
{
    private const int MaxContainerDepth = 32;

    private readonly ReadOnlyMemory<byte> _buffer;
    /// <summary>
    /// Index of the next unread byte; it only moves forward, and only TryRead changes it.
    /// </summary>
    private int _offset;
    private int _containerDepth;
    /// <summary>
    /// Most recent element returned by TryRead, used by EnterContainer and SkipCurrentElement;
    /// _hasLastElement stays false until the first successful read.
    /// </summary>
    private TlvElement _lastElement;
    private bool _hasLastElement;

    /// <summary>
    /// Initializes a new instance of the <see cref="TlvReader"/> struct.
    /// </summary>
    public TlvReader(ReadOnlyMemory<byte> buffer)
    {
        _buffer = buffer;
        _offset = 0;
        _containerDepth = 0;
        _lastElement = default;
        _hasLastElement = false;
    }

    /// <summary>
    /// Attempts to read the next TLV element.
    /// </summary>
    public bool TryRead(out TlvElement element)
    {
        element = default;
        var span = _buffer.Span;
        // Reaching the end of the buffer is the normal stop: false, a default element, and nothing
        // consumed.
        if (_offset >= span.Length)
        {
            return false;
        }

        var startOffset = _offset;
        // The control byte is consumed here; on any later false return _offset stays one past it
        // and the tag/value cursor is dropped.
        var control = span[_offset++];
        // Example: control 0x24 is tag control 1 (context), type 0x04 (unsigned int) and size
        // field 0, so bytes 24 05 2A give context tag 5, value 2A and TotalLength 3.
        var elementType = TlvControlByte.GetElementType(control);
        var valueSizeField = TlvControlByte.GetValueSizeField(control);
        var tagControl = TlvControlByte.GetTagControl(control);

        var cursor = _offset;
        if (!TryReadTag(span, tagControl, ref cursor, out var tag))
        {
            return false;
        }

        ReadOnlyMemory<byte> value;
        // Containers and end markers have no value bytes, so their length is the control byte plus
        // the tag; starts are not matched with ends here.
        if (elementType is TlvElementType.Structure or TlvElementType.Array or TlvElementType.List or TlvElementType.EndOfContainer)
        {
            _offset = cursor;
            element = new TlvElement(elementType, tag, ReadOnlyMemory<byte>.Empty, _offset - startOffset);
            _lastElement = element;
            _hasLastElement = true;
            return true;
        }

        if (elementType == TlvElementType.Boolean)
        {
            // The boolean value lives in the size field (0x08 false, 0x09 true), so a fresh
            // one-byte array is built instead of slicing the buffer.
            value = valueSizeField == 0 ? new byte[] { 0 } : new byte[] { 1 };
            _offset = cursor;
            element = new TlvElement(elementType, tag, value, _offset - startOffset);
            _lastElement = element;
            _hasLastElement = true;
            return true;
        }

        if (elementType is TlvElementType.SignedInt or TlvElementType.UnsignedInt)
        {
            // Size field 0-3 maps to 1, 2, 4 or 8 little-endian value bytes, returned raw without
            // sign extension.
            var integerLength = TlvControlByte.GetIntegerValueLength(valueSizeField);
            if (cursor + integerLength > span.Length)
            {
                return false;
            }

            value = _buffer.Slice(cursor, integerLength);
            cursor += integerLength;
        }
        else if (elementType is TlvElementType.Utf8String or TlvElementType.ByteString)
        {
            // The size field gives the width of the length prefix (0-3 give 1, 2, 4 or 8 bytes);
            // the prefix holds the payload length.
            var prefixLength = TlvControlByte.GetLengthPrefixSize(valueSizeField);
            if (cursor + prefixLength > span.Length)
            {
                return false;
            }

            var prefixSpan = span.Slice(cursor, prefixLength);
            // Example: bytes 0C 02 xx yy with an anonymous tag give a one-byte prefix of 2, a
            // two-byte value and TotalLength 4.
            var payloadLength = ReadLengthPrefix(prefixSpan, prefixLength);
            cursor += prefixLength;

            if (cursor + payloadLength > span.Length)
            {
                return false;
            }

            value = _buffer.Slice(cursor, payloadLength);
            cursor += payloadLength;
        }
        else if (elementType == TlvElementType.Null)
        {
            value = ReadOnlyMemory<byte>.Empty;
        }
        else
        {
            return false;
        }

        _offset = cursor;
        element = new TlvElement(elementType, tag, value, _offset - startOffset);
        _lastElement = element;
        _hasLastElement = true;
        return true;
    }

    /// <summary>
    /// Enters the most recently read container.
    /// </summary>
    public bool EnterContainer()
    {
        if (!_hasLastElement)
        {
            return false;
        }

        // The container header is already consumed, so entering only records one more level; this
        // must directly follow a TryRead that returned a container start.
        var type = _lastElement.ElementType;
        if (type is not (TlvElementType.Structure or TlvElementType.Array or TlvElementType.List))
        {
            return false;
        }

        // Containers deeper than MaxContainerDepth cannot be entered, though TryRead can still
        // walk through them.
        if (_containerDepth >= MaxContainerDepth)
        {
            return false;
        }

        _containerDepth++;
        return true;
    }

    /// <summary>
    /// Exits the current container by reading its terminating EndOfContainer element.
    /// </summary>
    public bool ExitContainer()
    {
        if (_containerDepth == 0)
        {
            return false;
        }

        // Every child must be consumed first, because the very next element has to be the end
        // marker; any other element is still consumed, and false leaves depth unchanged.
        if (!TryRead(out var element) || element.ElementType != TlvElementType.EndOfContainer)
        {
            return false;
        }

        _containerDepth--;
        _lastElement = element;
        _hasLastElement = true;
        return true;
    }

    /// <summary>
    /// Skips the current element; if that element is a container, skips the full nested payload.
    /// </summary>
    public bool SkipCurrentElement()
    {
        // The last element's own bytes are already consumed, so only a container start needs more
        // reading; otherwise true returns without reading.
        if (_hasLastElement)
        {
            var type = _lastElement.ElementType;
            if (type is TlvElementType.Structure or TlvElementType.Array or TlvElementType.List)
            {
                // A local count starts at 1 for the container being skipped; nested starts add one
                // and end markers subtract one. Example: Array, x, End, End after a Structure
                // moves depth 1→2→2→1→0. _containerDepth is untouched.
                var depth = 1;
                while (depth > 0)
                {
                    if (!TryRead(out var innerElement))
                    {
                        return false;
                    }

                    type = innerElement.ElementType;
                    if (type is TlvElementType.Structure or TlvElementType.Array or TlvElementType.List)
                    {
                        depth++;
                    }
                    else if (innerElement.ElementType == TlvElementType.EndOfContainer)
                    {
                        depth--;
                    }
                }
            }

            return true;
        }

        return TryRead(out _);
    }

    private static int ReadLengthPrefix(ReadOnlySpan<byte> prefix, int prefixLen)
    {
        return prefixLen switch
        {
            1 => prefix[0],
            2 => (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(prefix),
            4 => (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(prefix),
            8 => (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(prefix),
            _ => 0
        };
    }

    /// <summary>
    /// Reads the tag bytes after the control byte, checking bounds first and advancing cursor only
    /// on success.
    /// </summary>
    private static bool TryReadTag(ReadOnlySpan<byte> span, TlvTagControl tagControl, ref int cursor, out TlvTag tag)
    {
        tag = default;
        switch (tagControl)
        {
            case TlvTagControl.Anonymous:
                tag = TlvTag.Anonymous;
                return true;

            case TlvTagControl.ContextSpecific:
                if (cursor + 1 > span.Length)
                {
                    return false;
                }

                tag = TlvTag.Context(span[cursor]);
                cursor++;
                return true;

            case TlvTagControl.CommonProfile2Bytes:
            case TlvTagControl.ImplicitProfile2Bytes:
                if (cursor + 2 > span.Length)
                {
                    return false;
                }

                tag = new TlvTag(tagControl, System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(cursor, 2)));
                cursor += 2;
                return true;

            case TlvTagControl.CommonProfile4Bytes:
            case TlvTagControl.ImplicitProfile4Bytes:
                if (cursor + 4 > span.Length)
                {
                    return false;
                }

                tag = new TlvTag(tagControl, System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(cursor, 4)));
                cursor += 4;
                return true;

            case TlvTagControl.FullyQualified6Bytes:
                if (cursor + 6 > span.Length)
                {
                    return false;
                }

                // The six-byte form skips its first four bytes and keeps the last two as the tag
                // value; the eight-byte form skips six.
                tag = new TlvTag(tagControl, System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(cursor + 4, 2)));
                cursor += 6;
                return true;

            case TlvTagControl.FullyQualified8Bytes:
                if (cursor + 8 > span.Length)
                {
                    return false;
                }

                tag = new TlvTag(tagControl, System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(cursor + 6, 2)));
                cursor += 8;
                return true;

            default:
                return false;
        }
    }
}
