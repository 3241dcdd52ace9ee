/*
 * Wraps .NET cryptography for SHA-256 hashing, HKDF-SHA256 expansion and ECDH agreement, and
 * builds the AES-CCM nonce from a message's security flags, counter and source node ID. The
 * methods share no state and can be called in any order.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using MatterBridge.Core.Crypto;

namespace MatterBridge.Security.Crypto;

public static class MatterCryptoHelpers
{
    public static byte[] Sha256(ReadOnlySpan<byte> data)
    {
        return SHA256.HashData(data);
    }

    public static byte[] HkdfSha256(
        ReadOnlySpan<byte> ikm,
        ReadOnlySpan<byte> salt,
        ReadOnlySpan<byte> info,
        int length)
    {
        // The length of this buffer sets how many bytes HKDF outputs.
        byte[] okm = new byte[length];
        HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, okm, salt, info);
        return okm;
    }

    public static byte[] BuildAesCcmNonce(
        byte securityFlags,
        uint messageCounter,
        ulong sourceNodeId)
    {
        // Byte 0 holds the flags, bytes 1–4 the counter and bytes 5 up to NonceSize the node ID,
        // both little-endian, before the stack buffer is copied out.
        Span<byte> nonce = stackalloc byte[MatterAesCcm.NonceSize];
        nonce[0] = securityFlags;
        BinaryPrimitives.WriteUInt32LittleEndian(nonce[1..5], messageCounter);
        BinaryPrimitives.WriteUInt64LittleEndian(nonce[5..MatterAesCcm.NonceSize], sourceNodeId);
        return nonce.ToArray();
    }

    public static byte[] DeriveEcdhSharedSecret(
        ECDiffieHellman localKey,
        ECDiffieHellmanPublicKey remotePublicKey)
    {
        ArgumentNullException.ThrowIfNull(localKey);
        ArgumentNullException.ThrowIfNull(remotePublicKey);
        return localKey.DeriveKeyMaterial(remotePublicKey);
    }
}
