/*
 * Wraps AesCcm with a fixed 13-byte nonce and 16-byte tag, keeping the ciphertext and its tag in
 * one buffer with the tag last. Encrypt produces that layout, and TryDecrypt expects it and splits
 * off the final TagSize bytes as the tag.
 */
using System;
using System.Security.Cryptography;

namespace MatterBridge.Core.Crypto;

/// <summary>
/// AES-CCM helpers for Matter secure message encryption (16-byte tag, 13-byte nonce).
/// </summary>
public static class MatterAesCcm
{
    public const int NonceSize = 13;
    public const int TagSize = 16;

    /// <summary>
    /// Encrypt plaintext with AES-CCM. Returns ciphertext || tag.
    /// </summary>
    public static byte[] Encrypt(ReadOnlySpan<byte> key, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> associatedData)
    {
        // These are the key sizes AesCcm accepts, checked up front so the error names this
        // parameter.
        if (key.Length is not (16 or 24 or 32))
        {
            throw new ArgumentException("AES-CCM key must be 16, 24, or 32 bytes.", nameof(key));
        }

        if (nonce.Length != NonceSize)
        {
            throw new ArgumentException($"Nonce must be {NonceSize} bytes.", nameof(nonce));
        }

        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagSize];

        using var aesCcm = new AesCcm(key);
        aesCcm.Encrypt(nonce, plaintext, ciphertext, tag, associatedData);

        // For a 5-byte plaintext the result is 21 bytes: bytes 0 to 4 are ciphertext and bytes 5
        // to 20 are the tag.
        var result = new byte[ciphertext.Length + tag.Length];
        ciphertext.CopyTo(result, 0);
        tag.CopyTo(result, ciphertext.Length);
        return result;
    }

    /// <summary>
    /// Decrypt AES-CCM ciphertext+tag into plaintext. Returns false on short input or tag mismatch.
    /// </summary>
    public static bool TryDecrypt(ReadOnlySpan<byte> key, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertextWithTag, ReadOnlySpan<byte> associatedData, Span<byte> plaintext)
    {
        // Input shorter than a tag is rejected without calling AesCcm. Exactly 16 bytes is valid
        // and decrypts to an empty plaintext.
        if (ciphertextWithTag.Length < TagSize)
        {
            return false;
        }

        var ciphertextLength = ciphertextWithTag.Length - TagSize;
        // The destination may be larger than needed; only its first ciphertextLength bytes are
        // written.
        if (plaintext.Length < ciphertextLength)
        {
            return false;
        }

        try
        {
            using var aesCcm = new AesCcm(key);
            aesCcm.Decrypt(nonce, ciphertextWithTag[..ciphertextLength], ciphertextWithTag[ciphertextLength..], plaintext[..ciphertextLength], associatedData);
            return true;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }
}
