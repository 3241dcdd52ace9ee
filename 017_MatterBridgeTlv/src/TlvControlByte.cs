using MatterBridge.Tlv.Models;

namespace MatterBridge.Tlv;

/// <summary>
/// Splits and builds the one-byte header: tag control in bits 7-5, value-size field in bits 5-4,
/// element type in bits 3-0.
/// </summary>
internal static class TlvControlByte
{
    private const byte ElementTypeMask = 0b0000_1111;
    private const byte ValueSizeMask = 0b0011_0000;
    private const byte TagControlMask = 0b1110_0000;

    public static TlvElementType GetElementType(byte control)
    {
        return (TlvElementType)(control & ElementTypeMask);
    }

    public static int GetValueSizeField(byte control)
    {
        return (control & ValueSizeMask) >> 4;
    }

    public static TlvTagControl GetTagControl(byte control)
    {
        return (TlvTagControl)((control & TagControlMask) >> 5);
    }

    public static byte Build(TlvElementType elementType, int valueSizeField, TlvTagControl tagControl)
    {
        // Only the low two bits of valueSizeField are kept, so any larger value wraps into the 0-3
        // range.
        return (byte)(((byte)tagControl << 5) | ((valueSizeField & 0b11) << 4) | ((byte)elementType & ElementTypeMask));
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
