/*
 * Affine P-256 point arithmetic on BigInteger. Points enter as 65-byte uncompressed encodings
 * through FromUncompressed, which checks the curve equation. They are combined with Add, Subtract,
 * Double and ScalarMultiply, and leave through ToUncompressed or as a 32-byte X coordinate from
 * ComputeSharedSecretX. Scalars are read as unsigned little-endian bytes, the order that
 * W0ToScalar and the private-key helpers produce. Field reductions go through ModP and divisions
 * through ModInverse.
 */
using System;
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;

namespace MatterBridge.Security.Crypto;

internal static class MatterEllipticCurveP256
{
    /// <summary>
    /// These are the curve parameters as the code uses them: the field prime, the coefficients a
    /// and b of y² = x³ + ax + b, the order that scalars are reduced by, and the base point for
    /// MultiplyGenerator.
    /// </summary>
    private static readonly BigInteger Prime = ParseHex("FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFF");
    private static readonly BigInteger CurveA = ParseHex("FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFC");
    private static readonly BigInteger CurveB = ParseHex("5AC635D8AA3A93E7B3EBBD55769886BC651D06B0CC53B0F63BCE3C3E27D2604B");
    private static readonly BigInteger Order = ParseHex("FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551");
    private static readonly P256Point Generator = new(
        ParseHex("6B17D1F2E12C4247F8BCE6E563A440F277037D812DEB33A0F4A13945D898C296"),
        ParseHex("4FE342E2FE1A7F9B8EE7EB4A7C0F9E162BCE33576B315ECECBB6406837BF51F5"));

    public static P256Point FromUncompressed(ReadOnlySpan<byte> encoded)
    {
        if (encoded.Length != 65 || encoded[0] != 0x04)
        {
            throw new ArgumentException("Expected 65-byte uncompressed SEC1 point.", nameof(encoded));
        }

        BigInteger x = new(encoded.Slice(1, 32), isUnsigned: true, isBigEndian: true);
        BigInteger y = new(encoded.Slice(33, 32), isUnsigned: true, isBigEndian: true);
        x = ModP(x);
        y = ModP(y);
        if (ModP(y * y) != ModP(x * x * x + CurveA * x + CurveB))
        {
            throw new ArgumentException("Point is not on the P-256 curve.", nameof(encoded));
        }

        return new P256Point(x, y);
    }

    public static byte[] ToUncompressed(in P256Point point)
    {
        byte[] bytes = new byte[65];
        bytes[0] = 0x04;
        WriteFixed32(bytes.AsSpan(1, 32), point.X);
        WriteFixed32(bytes.AsSpan(33, 32), point.Y);
        return bytes;
    }

    public static P256Point ScalarMultiply(in P256Point point, ReadOnlySpan<byte> scalarBytes)
    {
        // The bytes are read as unsigned little-endian, so byte 0 is least significant. A scalar
        // that is a multiple of the order reduces to zero and yields infinity.
        BigInteger scalar = new BigInteger(scalarBytes, true, false) % Order;
        if (scalar.IsZero || point.IsInfinity)
        {
            return P256Point.Infinity;
        }

        P256Point result = P256Point.Infinity;
        P256Point addend = point;

        // Right-to-left double-and-add. For scalar 5 (binary 101), bit 0 adds P and the addend
        // doubles to 2P. Bit 1 is clear and the addend becomes 4P. Bit 2 then adds 4P, giving 5P.
        while (scalar > BigInteger.Zero)
        {
            if (!scalar.IsEven)
            {
                result = Add(result, addend);
            }

            addend = Double(addend);
            scalar >>= 1;
        }

        return result;
    }

    public static P256Point MultiplyGenerator(ReadOnlySpan<byte> privateKeyMaterial)
    {
        byte[] scalarBytes = new byte[32];
        // At most 32 bytes are copied into a zero-filled buffer. Because the scalar is
        // little-endian, shorter input keeps its value and any bytes past 32 are dropped.
        privateKeyMaterial[..Math.Min(32, privateKeyMaterial.Length)].CopyTo(scalarBytes);
        return ScalarMultiply(Generator, scalarBytes);
    }

    public static byte[] ComputeSharedSecretX(in P256Point peerPoint, ReadOnlySpan<byte> privateKeyMaterial)
    {
        byte[] scalarBytes = new byte[32];
        privateKeyMaterial[..Math.Min(32, privateKeyMaterial.Length)].CopyTo(scalarBytes);
        P256Point shared = ScalarMultiply(peerPoint, scalarBytes);
        if (shared.IsInfinity)
        {
            throw new CryptographicException("Invalid SPAKE2+ shared point.");
        }

        return ToFixed32(shared.X);
    }

    public static P256Point Add(in P256Point left, in P256Point right)
    {
        if (left.IsInfinity)
        {
            return right;
        }

        if (right.IsInfinity)
        {
            return left;
        }

        // Equal X has two cases. If the Y values sum to p, or both are zero, the points are
        // inverses and the result is infinity. Otherwise it is the same point, which needs the
        // tangent formula instead of a chord with a zero denominator.
        if (left.X == right.X)
        {
            if ((left.Y + right.Y) % Prime == BigInteger.Zero)
            {
                return P256Point.Infinity;
            }

            return Double(left);
        }

        BigInteger slope = ModP((right.Y - left.Y) * ModInverse(right.X - left.X));
        BigInteger x = ModP(slope * slope - left.X - right.X);
        BigInteger y = ModP(slope * (left.X - x) - left.Y);
        return new P256Point(x, y);
    }

    public static P256Point Subtract(in P256Point left, in P256Point right)
    {
        if (right.IsInfinity)
        {
            return left;
        }

        BigInteger negatedY = ModP(Prime - right.Y);
        return Add(left, new P256Point(right.X, negatedY));
    }

    public static P256Point Double(in P256Point point)
    {
        if (point.IsInfinity)
        {
            return P256Point.Infinity;
        }

        // A zero Y means a vertical tangent, so the doubled point is infinity. This check also
        // avoids inverting zero below.
        if (point.Y.IsZero)
        {
            return P256Point.Infinity;
        }

        BigInteger slope = ModP((3 * point.X * point.X + CurveA) * ModInverse(2 * point.Y));
        BigInteger x = ModP(slope * slope - point.X - point.X);
        BigInteger y = ModP(slope * (point.X - x) - point.Y);
        return new P256Point(x, y);
    }

    public static byte[] W0ToScalar(ulong w0)
    {
        byte[] bytes = new byte[32];
        // Only bytes 0–7 are filled, in the little-endian order ScalarMultiply expects. For
        // example, w0 = 1 gives bytes[0] = 1 and the rest zero.
        BinaryPrimitives.WriteUInt64LittleEndian(bytes, w0);
        return bytes;
    }

    private static BigInteger ModP(BigInteger value)
    {
        BigInteger reduced = value % Prime;
        // C# remainder keeps the dividend's sign, so −3 % p is −3 and is shifted up to p − 3.
        return reduced.Sign >= 0 ? reduced : reduced + Prime;
    }

    private static BigInteger ModInverse(BigInteger value)
    {
        // The inverse uses Fermat's little theorem, a^(p−2) mod p, which is valid for a prime
        // modulus. Zero maps to zero.
        return ModP(BigInteger.ModPow(ModP(value), Prime - 2, Prime));
    }

    private static BigInteger ParseHex(string hex)
    {
        // The leading 0 stops HexNumber parsing from reading a high first digit such as F as a
        // negative sign.
        return BigInteger.Parse("0" + hex, NumberStyles.HexNumber);
    }

    private static void WriteFixed32(Span<byte> destination, BigInteger value)
    {
        byte[] tmp = value.ToByteArray(isUnsigned: true, isBigEndian: true);
        if (tmp.Length > 32)
        {
            throw new InvalidOperationException("Coordinate exceeds 32 bytes.");
        }

        destination.Clear();
        tmp.CopyTo(destination[(32 - tmp.Length)..]);
    }

    private static byte[] ToFixed32(BigInteger value)
    {
        byte[] bytes = new byte[32];
        WriteFixed32(bytes, value);
        return bytes;
    }
}

internal readonly struct P256Point
{
    public P256Point(System.Numerics.BigInteger x, System.Numerics.BigInteger y, bool isInfinity = false)
    {
        X = x;
        Y = y;
        IsInfinity = isInfinity;
    }

    public System.Numerics.BigInteger X { get; }
    public System.Numerics.BigInteger Y { get; }
    public bool IsInfinity { get; }

    /// <summary>
    /// This is a sentinel with the flag set, and −1 is never a reduced coordinate. A
    /// default(P256Point) is (0, 0) with the flag clear, which is not infinity.
    /// </summary>
    public static P256Point Infinity => new(-1, -1, true);
}
