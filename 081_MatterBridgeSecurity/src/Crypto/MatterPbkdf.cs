/*
 * Provides PBKDF2-SHA256 key derivation and parses a TLV parameter structure that carries an
 * iteration count, a salt length and a salt. DeriveKey allocates the output and Pbkdf2 fills it.
 * ParsePbkdfParams walks the TLV, uses ReadUInt to decode the integer fields, and keeps its
 * defaults for any field that is absent.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using MatterBridge.Tlv;
using MatterBridge.Tlv.Models;

namespace MatterBridge.Security.Crypto;

public static class MatterPbkdf
{
    public static byte[] DeriveKey(ReadOnlySpan<byte> password, ReadOnlySpan<byte> salt, int iterations, int keyLength)
    {
        byte[] result = new byte[keyLength];
        Pbkdf2(password, salt, iterations, result);
        return result;
    }

    public static void Pbkdf2(ReadOnlySpan<byte> password, ReadOnlySpan<byte> salt, int iterations, Span<byte> destination)
    {
        // Rfc2898DeriveBytes takes arrays, so the spans are copied. The intermediate output array
        // is zeroed once it has been copied into destination.
        using var derive = new Rfc2898DeriveBytes(password.ToArray(), salt.ToArray(), iterations, HashAlgorithmName.SHA256);
        byte[] bytes = derive.GetBytes(destination.Length);
        bytes.CopyTo(destination);
        CryptographicOperations.ZeroMemory(bytes);
    }

    public static (uint Iterations, uint SaltLength, byte[] Salt) ParsePbkdfParams(ReadOnlySpan<byte> payload)
    {
        var reader = new TlvReader(payload.ToArray());
        uint iterations = 1000;
        uint saltLength = 16;
        byte[] salt = [];

        TlvElement element = default;
        // If the payload does not open with a structure, the defaults are returned with a freshly
        // generated 16-byte salt.
        if (!reader.TryRead(out element) || element.ElementType != TlvElementType.Structure)
        {
            return (iterations, saltLength, RandomNumberGenerator.GetBytes(16));
        }

        while (reader.TryRead(out element))
        {
            if (element.ElementType == TlvElementType.EndOfContainer)
            {
                break;
            }

            // Only context-specific tags 0, 1 and 2 are read and other tags are skipped. A
            // repeated tag overwrites the earlier value.
            if (element.Tag.Control != TlvTagControl.ContextSpecific)
            {
                reader.SkipCurrentElement();
                continue;
            }

            switch (element.Tag.Value)
            {
                case 0:
                    iterations = ReadUInt(element);
                    break;
                case 1:
                    saltLength = ReadUInt(element);
                    break;
                case 2:
                    salt = element.Value.ToArray();
                    break;
                default:
                    reader.SkipCurrentElement();
                    break;
            }
        }

        if (salt.Length == 0)
        {
            salt = RandomNumberGenerator.GetBytes((int)Math.Min(saltLength, 32));
        }

        return (iterations, saltLength, salt);
    }

    private static uint ReadUInt(TlvElement element)
    {
        ReadOnlySpan<byte> span = element.Value.Span;
        // The width follows the encoded value length, little-endian: bytes E8 03 give 1000. An
        // 8-byte value keeps its low 32 bits, and any other length gives 0.
        return span.Length switch
        {
            1 => span[0],
            2 => BinaryPrimitives.ReadUInt16LittleEndian(span),
            4 => BinaryPrimitives.ReadUInt32LittleEndian(span),
            8 => (uint)BinaryPrimitives.ReadUInt64LittleEndian(span),
            _ => 0
        };
    }
}
