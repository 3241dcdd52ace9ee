namespace MatterBridge.Core.Utilities;

using System.Buffers.Binary;

/// <summary>
/// Utility helpers for little-endian conversion of Matter binary message fields.
/// </summary>
public static class EndianUtils
{
    /// <summary>
    /// Writes a UInt16 value to <paramref name="destination"/> using little-endian byte order.
    /// </summary>
    /// <param name="destination">Destination buffer.</param>
    /// <param name="value">Value to encode.</param>
    public static void WriteUInt16LittleEndian(Span<byte> destination, ushort value)
    {
        // Matter fields are little-endian on every host, so this writes 0x1234 as bytes 34 12
        // whatever the CPU order.
        BinaryPrimitives.WriteUInt16LittleEndian(destination, value);
    }

    /// <summary>
    /// Writes a UInt32 value to <paramref name="destination"/> using little-endian byte order.
    /// </summary>
    /// <param name="destination">Destination buffer.</param>
    /// <param name="value">Value to encode.</param>
    public static void WriteUInt32LittleEndian(Span<byte> destination, uint value)
    {
        // Only the first four bytes of destination are written; a shorter span makes
        // BinaryPrimitives throw.
        BinaryPrimitives.WriteUInt32LittleEndian(destination, value);
    }

    /// <summary>
    /// Writes a UInt64 value to <paramref name="destination"/> using little-endian byte order.
    /// </summary>
    /// <param name="destination">Destination buffer.</param>
    /// <param name="value">Value to encode.</param>
    public static void WriteUInt64LittleEndian(Span<byte> destination, ulong value)
    {
        // Uses eight bytes; any bytes past them in destination are left untouched.
        BinaryPrimitives.WriteUInt64LittleEndian(destination, value);
    }

    /// <summary>
    /// Reads a UInt16 little-endian value from <paramref name="source"/>.
    /// </summary>
    /// <param name="source">Source buffer.</param>
    /// <returns>Decoded UInt16 value.</returns>
    public static ushort ReadUInt16LittleEndian(ReadOnlySpan<byte> source)
    {
        // Bytes 34 12 read back as 0x1234. Fewer than two bytes throws; any extra bytes are
        // ignored.
        return BinaryPrimitives.ReadUInt16LittleEndian(source);
    }

    /// <summary>
    /// Reads a UInt32 little-endian value from <paramref name="source"/>.
    /// </summary>
    /// <param name="source">Source buffer.</param>
    /// <returns>Decoded UInt32 value.</returns>
    public static uint ReadUInt32LittleEndian(ReadOnlySpan<byte> source)
    {
        // Needs at least four bytes; the lowest-order byte comes first.
        return BinaryPrimitives.ReadUInt32LittleEndian(source);
    }

    /// <summary>
    /// Reads a UInt64 little-endian value from <paramref name="source"/>.
    /// </summary>
    /// <param name="source">Source buffer.</param>
    /// <returns>Decoded UInt64 value.</returns>
    public static ulong ReadUInt64LittleEndian(ReadOnlySpan<byte> source)
    {
        // Needs at least eight bytes; shorter input throws instead of reading a partial value.
        return BinaryPrimitives.ReadUInt64LittleEndian(source);
    }
}
