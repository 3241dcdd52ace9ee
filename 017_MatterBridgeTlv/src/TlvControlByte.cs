using MatterBridge.Tlv.Models;

namespace MatterBridge.Tlv;

/// <summary>
/// Splits and builds the one-byte header: tag control in bits 7-5, element type in bits 4-0, whose
/// low two bits are the value-size field for integers, strings and byte strings (and the value of a
/// boolean).
/// </summary>
internal static class TlvControlByte
{
    private const byte ElementTypeMask = 0b0001_1111;
    private const byte ValueSizeMask = 0b0000_0011;
    private const byte TagControlMask = 0b1110_0000;

    public static TlvElementType GetElementType(byte control)
    {
        // Types below Null carry the size field, so it is cleared; 0x0A and 0x0B (floats) keep
        // theirs and stay unknown.
        var type = control & ElementTypeMask;
        return (TlvElementType)(type < (byte)TlvElementType.Null && type is not (0x0A or 0x0B) ? type & ~ValueSizeMask : type);
    }

    public static int GetValueSizeField(byte control)
    {
        return control & ValueSizeMask;
    }

    public static TlvTagControl GetTagControl(byte control)
    {
        return (TlvTagControl)((control & TagControlMask) >> 5);
    }

    public static byte Build(TlvElementType elementType, int valueSizeField, TlvTagControl tagControl)
    {
        // Only the low two bits of valueSizeField are kept, so any larger value wraps into the 0-3
        // range.
        return (byte)(((byte)tagControl << 5) | (valueSizeField & ValueSizeMask) | ((byte)elementType & ElementTypeMask));
    }

    public static int GetIntegerValueLength(int valueSizeField)
    {
        // Maps the two-bit size field to a width in bytes: 0,1,2,3 give 1,2,4,8; anything else
        // gives 0.
        return valueSizeField switch
        {
            0 => 1,
            1 => 2,
            2 => 4,
            3 => 8,
            _ => 0
        };
    }

    public static int GetLengthPrefixSize(int valueSizeField)
    {
        return valueSizeField switch
        {
            0 => 1,
            1 => 2,
            2 => 4,
            3 => 8,
            _ => 0
        };
    }

    public static int GetValueSizeFieldForInteger(int byteCount)
    {
        return byteCount switch
        {
            1 => 0,
            2 => 1,
            4 => 2,
            8 => 3,
            _ => throw new ArgumentOutOfRangeException(nameof(byteCount))
        };
    }

    /// <summary>
    /// Picks the smallest of 1, 2, 4 or 8 bytes that holds the value, e.g. 300 needs 2 bytes.
    /// </summary>
    public static int GetMinimumBytesForUInt(ulong value)
    {
        if (value <= byte.MaxValue)
        {
            return 1;
        }

        if (value <= ushort.MaxValue)
        {
            return 2;
        }

        if (value <= uint.MaxValue)
        {
            return 4;
        }

        return 8;
    }
}
