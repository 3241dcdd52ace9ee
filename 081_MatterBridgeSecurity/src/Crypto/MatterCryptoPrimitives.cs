/*
 * Gives one static entry point for the primitives by forwarding each call. Hashing, HKDF, nonce
 * building and ECDH go to MatterCryptoHelpers, PBKDF2 goes to MatterPbkdf and AES-CCM goes to
 * MatterAesCcm. No method adds checks or state of its own, so behavior on bad input is whatever
 * the target method does.
 */
using System.Security.Cryptography;
using MatterBridge.Core.Crypto;

namespace MatterBridge.Security.Crypto;

public static class MatterCryptoPrimitives
{
    public static byte[] Sha256(ReadOnlySpan<byte> data)
        => MatterCryptoHelpers.Sha256(data);

    public static byte[] HkdfSha256(ReadOnlySpan<byte> ikm, ReadOnlySpan<byte> salt, ReadOnlySpan<byte> info, int length)
        => MatterCryptoHelpers.HkdfSha256(ikm, salt, info, length);

    public static byte[] Pbkdf2Sha256(ReadOnlySpan<byte> password, ReadOnlySpan<byte> salt, int iterations, int keyLength)
        => MatterPbkdf.DeriveKey(password, salt, iterations, keyLength);

    public static byte[] AesCcmEncrypt(ReadOnlySpan<byte> key, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> aad)
        => MatterAesCcm.Encrypt(key, nonce, plaintext, aad);

    /// <summary>
    /// The bool comes straight from MatterAesCcm.TryDecrypt. The caller supplies and sizes the
    /// plaintext span that receives the output.
    /// </summary>
    public static bool AesCcmDecrypt(ReadOnlySpan<byte> key, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertextWithTag, ReadOnlySpan<byte> aad, Span<byte> plaintext)
        => MatterAesCcm.TryDecrypt(key, nonce, ciphertextWithTag, aad, plaintext);

    public static byte[] DeriveEcdhSharedSecret(ECDiffieHellman localKey, ECDiffieHellmanPublicKey remotePublicKey)
        => MatterCryptoHelpers.DeriveEcdhSharedSecret(localKey, remotePublicKey);

    public static byte[] BuildAesCcmNonce(byte securityFlags, uint messageCounter, ulong sourceNodeId)
        => MatterCryptoHelpers.BuildAesCcmNonce(securityFlags, messageCounter, sourceNodeId);
}
