/*
 * Slices byte memory with a bounds check that yields an empty span instead of throwing, and zeroes
 * a byte span in place.
 */
namespace MatterBridge.Core.Buffers;

using System;

public static class BufferSlice
{
    public static ReadOnlySpan<byte> SliceOrEmpty(ReadOnlyMemory<byte> memory, int offset, int length)
    {
        // Offset 4 with length 8 on a 10-byte buffer ends at 12, past the end, so the result is
        // empty.
        if (offset < 0 || length < 0 || offset + length > memory.Length)
        {
            return ReadOnlySpan<byte>.Empty;
        }

        return memory.Span.Slice(offset, length);
    }

    public static void ClearSensitive(Span<byte> buffer)
    {
        buffer.Clear();
    }
}
