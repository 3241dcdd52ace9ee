/*
 * Converts float embedding vectors to and from bytes, four little-endian bytes per element, so a
 * stored blob reads the same on any host byte order. A null or empty vector serializes to null,
 * and a null blob or one shorter than four bytes deserializes to null.
 */
namespace MemoryVault.Core.Implementations;

using System;
using System.Buffers.Binary;
using System.Runtime.InteropServices;

internal static class EmbeddingSerializer
{
    public static byte[]? ToBytes(float[]? vector)
    {
        if (vector is null || vector.Length == 0)
        {
            return null;
        }

        var bytes = new byte[vector.Length * 4];
        // Reinterprets the byte array as floats and copies the raw values in; on a big-endian host
        // the loop below then overwrites each slot in little-endian order.
        var span = MemoryMarshal.Cast<byte, float>(bytes.AsSpan());
        vector.AsSpan().CopyTo(span);
        if (!BitConverter.IsLittleEndian)
        {
            for (var i = 0; i < vector.Length; i++)
            {
                BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(i * 4, 4), vector[i]);
            }
        }

        return bytes;
    }

    public static float[]? FromBytes(byte[]? bytes)
    {
        if (bytes is null || bytes.Length < 4)
        {
            return null;
        }

        // Bytes past the last multiple of four are ignored; for example, a 10-byte blob yields two
        // floats.
        var count = bytes.Length / 4;
        var vector = new float[count];
        if (BitConverter.IsLittleEndian)
        {
            MemoryMarshal.Cast<byte, float>(bytes.AsSpan(0, count * 4)).CopyTo(vector);
        }
        else
        {
            for (var i = 0; i < count; i++)
            {
                vector[i] = BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(i * 4, 4));
            }
        }

        return vector;
    }
}
