using System.Buffers.Binary;
using System.Security.Cryptography;
using MatterBridge.Core.Models;
using MatterBridge.Security.Protocols;

namespace MatterBridge.Security.Crypto;

/// <summary>
/// Matter SPAKE2+ protocol: key derivation, verifier computation,
/// and SPAKE2+ round operations per the Matter Core Specification.
/// </summary>
public static class MatterSpake2Plus
{
    // Matter SPAKE2+ fixed points M and N (uncompressed SEC1 format)
    private static readonly byte[] MatterPointM = new byte[]
    {
        0x04, 0x88, 0x6e, 0x2f, 0x97, 0xac, 0xe4, 0x6e, 0x55, 0xba, 0x9d, 0xd7, 0x24, 0x25, 0x79, 0xf2,
        0x99, 0x3b, 0x64, 0xe1, 0x6e, 0xf3, 0xdc, 0xab, 0x95, 0xaf, 0xd4, 0x97, 0x33, 0x3d, 0x8f, 0xa1,
        0x2f, 0x5f, 0xf3, 0x55, 0x16, 0x3e, 0x43, 0xce, 0x22, 0x4e, 0x0b, 0x0e, 0x65, 0xff, 0x02, 0xac,
        0x8e, 0x5c, 0x7b, 0xe0, 0x94, 0x19, 0xc7, 0x85, 0xe0, 0xca, 0x54, 0x7d, 0x55, 0xa1, 0x2e, 0x2d,
        0x20
    };

    /// <summary>
    /// Second fixed point, used by the device side in pB and subtracted by the commissioner in
    /// Pake3; swapping M and N between the roles makes the two shared secrets disagree.
    /// </summary>
    private static readonly byte[] MatterPointN = new byte[]
    {
        0x04, 0xd8, 0xbb, 0xd6, 0xc6, 0x39, 0xc6, 0x29, 0x37, 0xb0, 0x4d, 0x99, 0x7f, 0x38, 0xc3, 0x77,
        0x07, 0x19, 0xc6, 0x29, 0xd7, 0x01, 0x4d, 0x49, 0xa2, 0x4b, 0x4f, 0x98, 0xba, 0xa1, 0x29, 0x2b,
        0x49, 0x07, 0xd6, 0x0a, 0xa6, 0xbf, 0xad, 0xe4, 0x50, 0x08, 0xa6, 0x36, 0x33, 0x7f, 0x51, 0x68,
        0xc6, 0x4d, 0x9b, 0xd3, 0x60, 0x34, 0x80, 0x8c, 0xd5, 0x64, 0x49, 0x0b, 0x1e, 0x65, 0x6e, 0xdb,
        0xe7
    };

    /// <summary>
    /// Clears the top four bits so w0 fits in 60 bits; for example 0xFFFF_FFFF_FFFF_FFFF becomes
    /// 0x0FFF_FFFF_FFFF_FFFF, which stays below the curve order.
    /// </summary>
    private const ulong W0Mask = 0x0FFF_FFFF_FFFF_FFFFUL;
    private static readonly byte[] SessionKeysInfo = "Session Keys"u8.ToArray();
    private static readonly byte[] KeyConfirmationInfo = "CHIP PAKE V2 Key Confirmation"u8.ToArray();

    /// <summary>
    /// Derives the SPAKE2+ verifier (w0, w1, L) from the setup passcode and salt.
    /// This is used on commissionable devices (like bridges).
    /// </summary>
    public static Spake2Verifier DeriveVerifier(uint passcode, ReadOnlySpan<byte> salt, int iterations = 1_000)
    {
        // The passcode is fed to PBKDF2 as four big-endian bytes, so passcode 20202021
        // (0x0134_4425) becomes 01 34 44 25.
        Span<byte> passcodeBytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(passcodeBytes, passcode);

        // w0s || w1s = Pbkdf2(pw, ws, 80 bytes)
        var hashResult = MatterPbkdf.DeriveKey(passcodeBytes, salt, iterations, 80);

        // w0 = LSB64(w0s) masked to valid scalar range
        ulong w0 = BinaryPrimitives.ReadUInt64LittleEndian(hashResult.AsSpan(0, 8)) & W0Mask;

        // w1 = w1s (32 bytes)
        byte[] w1 = hashResult.AsSpan(8, 32).ToArray();

        // L = w1 * G
        var lPoint = MatterEllipticCurveP256.MultiplyGenerator(w1);
        // L is stored uncompressed so it can be compared and sent in the same 65-byte SEC1 form as
        // pA and pB.
        byte[] l = MatterEllipticCurveP256.ToUncompressed(lPoint);

        return new Spake2Verifier(w0, w1, l);
    }

    /// <summary>
    /// SPAKE2+ Pake1: commissioner computes pA = x*G + w0*M given the verifier.
    /// </summary>
    public static Spake2Round1 CreateRound1(ulong w0)
    {
        // A fresh key pair is created only to obtain a random scalar x; its public key is never
        // used directly.
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

        // Both sides rely on exactly 32 scalar bytes reaching MultiplyGenerator and
        // ComputeSharedSecretX.
        byte[] xPrivate = PadPrivateKey(ecdh.ExportECPrivateKey());
        var mPoint = MatterEllipticCurveP256.FromUncompressed(MatterPointM);

        // w0 * M
        byte[] w0Bytes = MatterEllipticCurveP256.W0ToScalar(w0);
        // The same w0 must be used here and in ComputeSharedSecret, otherwise the subtraction in
        // Pake3 leaves a different point and Z diverges.
        var w0M = MatterEllipticCurveP256.ScalarMultiply(mPoint, w0Bytes);

        // x * G
        var xG = MatterEllipticCurveP256.MultiplyGenerator(xPrivate);

        // pA = x*G + w0*M
        var pa = MatterEllipticCurveP256.Add(xG, w0M);
        byte[] paBytes = MatterEllipticCurveP256.ToUncompressed(pa);

        // x is returned so ComputeSharedSecret can finish Pake3; the caller owns it and must keep
        // it until then.
        return new Spake2Round1(paBytes, xPrivate, w0);
    }

    /// <summary>
    /// SPAKE2+ Pake2: device computes pB = y*G + w0*N, processes commissioner's pA,
    /// and computes the shared secret Z = y * (pA - w0*M).
    /// </summary>
    public static Spake2Round2 ProcessRound1(ReadOnlySpan<byte> pA, ulong w0, byte[] w1)
    {
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

        // y is kept as 32 raw bytes so it can be reused below for Z and returned to the caller.
        byte[] yPrivate = PadPrivateKey(ecdh.ExportECPrivateKey());
        var nPoint = MatterEllipticCurveP256.FromUncompressed(MatterPointN);

        // w0 * N
        byte[] w0Bytes = MatterEllipticCurveP256.W0ToScalar(w0);
        var w0N = MatterEllipticCurveP256.ScalarMultiply(nPoint, w0Bytes);

        // y * G
        var yG = MatterEllipticCurveP256.MultiplyGenerator(yPrivate);

        // pB = y*G + w0*N
        var pb = MatterEllipticCurveP256.Add(yG, w0N);
        byte[] pbBytes = MatterEllipticCurveP256.ToUncompressed(pb);

        // Z = y * (pA - w0*M)
        var mPoint = MatterEllipticCurveP256.FromUncompressed(MatterPointM);
        var w0M = MatterEllipticCurveP256.ScalarMultiply(mPoint, w0Bytes);
        // pA comes from the peer and is parsed before use; a malformed encoding fails inside
        // FromUncompressed.
        var paPoint = MatterEllipticCurveP256.FromUncompressed(pA);
        // Removing w0*M leaves x*G, so Z = y*x*G matches the commissioner's x*(pB - w0*N).
        var tempShared = MatterEllipticCurveP256.Subtract(paPoint, w0M);
        byte[] z = MatterEllipticCurveP256.ComputeSharedSecretX(tempShared, yPrivate);

        // Z is the x coordinate only, so both sides must feed it to HKDF in the same form.
        return new Spake2Round2(pbBytes, yPrivate, z);
    }

    /// <summary>
    /// SPAKE2+ Pake3: commissioner computes Z = x * (pB - w0*N).
    /// </summary>
    public static byte[] ComputeSharedSecret(ReadOnlySpan<byte> xPrivate, ulong w0, ReadOnlySpan<byte> pB)
    {
        var nPoint = MatterEllipticCurveP256.FromUncompressed(MatterPointN);

        byte[] w0Bytes = MatterEllipticCurveP256.W0ToScalar(w0);
        var w0N = MatterEllipticCurveP256.ScalarMultiply(nPoint, w0Bytes);

        var pbPoint = MatterEllipticCurveP256.FromUncompressed(pB);
        // Removing w0*N leaves y*G; only a peer holding the same w0 produces a matching Z.
        var tempShared = MatterEllipticCurveP256.Subtract(pbPoint, w0N);

        return MatterEllipticCurveP256.ComputeSharedSecretX(tempShared, xPrivate);
    }

    /// <summary>
    /// Derives both encryption (i2r) and decryption (r2i) session keys
    /// from the shared secret using HKDF with info "Session Keys".
    /// PASE session keys are each 16 bytes. Returns 32-byte concatenated (i2r || r2i).
    /// </summary>
    public static byte[] DeriveSessionKeys(ReadOnlySpan<byte> sharedSecret, ReadOnlySpan<byte> salt)
    {
        // PASE session keys (i2r and r2i) are 16 bytes each, not 32.
        // A single HKDF expansion yields encryption (i2r) || decryption (r2i).
        byte[] combined = MatterCryptoHelpers.HkdfSha256(sharedSecret, salt, SessionKeysInfo, 32);
        // Caller splits the 32 bytes as i2r in bytes 0 to 15 and r2i in bytes 16 to 31.
        return combined;
    }

    /// <summary>
    /// Derives the commissioner's session key using HKDF with info "Session Keys".
    /// Only the encryption direction key (i2r) is needed by the commissioner.
    /// </summary>
    public static byte[] DeriveCommissionerSessionKey(ReadOnlySpan<byte> sharedSecret, ReadOnlySpan<byte> salt)
    {
        // PASE session keys (i2r and r2i) are 16 bytes each, not 32.
        return MatterCryptoHelpers.HkdfSha256(sharedSecret, salt, SessionKeysInfo, 16);
    }

    /// <summary>
    /// Computes the confirmation HMAC using HKDF with info "CHIP PAKE V2 Key Confirmation"; the
    /// commissioner's cA is keyed with the first 16 bytes (KcA) and the device's cB with the last 16
    /// (KcB), so the two differ.
    /// </summary>
    public static byte[] ComputeKeyConfirmation(ReadOnlySpan<byte> sharedSecret, ReadOnlySpan<byte> salt, ReadOnlySpan<byte> transcript, bool responder = false)
    {
        // Uses a different info string from the session keys, so the confirmation key never equals
        // any session key bytes.
        var kc = MatterCryptoHelpers.HkdfSha256(sharedSecret, salt, KeyConfirmationInfo, 32);
        var hmac = HMACSHA256.HashData(kc.AsSpan(responder ? 16 : 0, 16), transcript);
        // The confirmation key is wiped once the HMAC is computed; only the truncated tag leaves
        // this method.
        CryptographicOperations.ZeroMemory(kc);
        // Only the first 16 of the 32 HMAC bytes are sent and compared.
        return hmac.AsSpan(0, 16).ToArray();
    }

    /// <summary>
    /// Normalizes an exported EC private key to a 32-byte scalar; input of exactly 32 bytes is
    /// copied unchanged.
    /// </summary>
    private static byte[] PadPrivateKey(ReadOnlySpan<byte> exportedKey)
    {
        if (exportedKey.Length == 32)
            return exportedKey.ToArray();

        using var ecd = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        ecd.ImportECPrivateKey(exportedKey, out _);
        var padded = new byte[32];
        var ecPrivateKey = ecd.ExportECPrivateKey();
        // Takes the last 32 bytes of the re-exported encoding as the scalar; this holds only when
        // the scalar sits at the end of that encoding.
        ecPrivateKey.AsSpan(ecPrivateKey.Length - 32).CopyTo(padded);
        return padded;
    }
}
