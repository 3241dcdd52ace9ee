/*
 * Builds the AES-CCM nonce and runs payload encryption and decryption for secured messages through
 * MatterAesCcm. Both directions derive the same 13-byte nonce from security flags, counter and
 * source node id, and use at most 16 key bytes. Sender and receiver must therefore agree on all
 * three for the MIC to verify.
 */
using System;
using System.Buffers.Binary;
using MatterBridge.Core.Crypto;

internal static class MatterSecureMessaging
{
    /// <summary>
    /// Byte 0 holds the security flags, bytes 1–4 the counter and bytes 5–12 the source node id,
    /// both little-endian. Counter 1 gives bytes 1–4 as 01 00 00 00.
    /// </summary>
    public static byte[] BuildAesCcmNonce(byte securityFlags, uint messageCounter, ulong sourceNodeId)
    {
        Span<byte> nonce = stackalloc byte[13];
        nonce[0] = securityFlags;
        BinaryPrimitives.WriteUInt32LittleEndian(nonce.Slice(1, 4), messageCounter);
        BinaryPrimitives.WriteUInt64LittleEndian(nonce.Slice(5, 8), sourceNodeId);
        return nonce.ToArray();
    }

    public static byte[] EncryptPayload(
        ReadOnlySpan<byte> sessionKey,
        byte securityFlags,
        uint messageCounter,
        ulong sourceNodeId,
        ReadOnlySpan<byte> additionalAuthenticatedData,
        ReadOnlySpan<byte> plaintext)
    {
        // Keys longer than 16 bytes are cut to their first 16, and shorter keys pass through
        // unchanged.
        ReadOnlySpan<byte> key = sessionKey.Length >= 16 ? sessionKey[..16] : sessionKey;
        byte[] nonce = BuildAesCcmNonce(securityFlags, messageCounter, sourceNodeId);
        return MatterAesCcm.Encrypt(key, nonce, plaintext, additionalAuthenticatedData);
    }

    public static bool TryDecryptPayload(
        ReadOnlySpan<byte> sessionKey,
        byte securityFlags,
        uint messageCounter,
        ulong sourceNodeId,
        ReadOnlySpan<byte> additionalAuthenticatedData,
        ReadOnlySpan<byte> ciphertextWithMic,
        Span<byte> plaintext)
    {
        ReadOnlySpan<byte> key = sessionKey.Length >= 16 ? sessionKey[..16] : sessionKey;
        byte[] nonce = BuildAesCcmNonce(securityFlags, messageCounter, sourceNodeId);
        return MatterAesCcm.TryDecrypt(key, nonce, ciphertextWithMic, additionalAuthenticatedData, plaintext);
    }
}
