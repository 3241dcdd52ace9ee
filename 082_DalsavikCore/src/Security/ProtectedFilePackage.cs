/*
 * Packs a UTF-8 string into an AES-GCM encrypted byte package and reads it back. Encrypt and
 * Decrypt both hash the caller's key material through DeriveKey and share one layout: 4-byte
 * magic, a version byte, a 12-byte random nonce, a 16-byte tag, then the ciphertext. The overloads
 * without a magic argument use DefaultMagic, so a package only opens with the same magic and key
 * material it was written with.
 */
using System.Security.Cryptography;
using System.Text;

namespace Dalsavik.Core.Security;

/// <summary>
/// AES-GCM wrapper for protected proj/dll files with a configurable 4-byte magic, version byte,
/// random nonce, 16-byte tag, and UTF-8 ciphertext.
/// </summary>
public static class ProtectedFilePackage
{
    public const byte FormatVersion = 1;
    public static ReadOnlySpan<byte> DefaultMagic => "NODP"u8;

    public static byte[] Encrypt(ReadOnlySpan<byte> keyMaterial, string plaintext) =>
        Encrypt(keyMaterial, DefaultMagic, plaintext);

    public static byte[] Encrypt(ReadOnlySpan<byte> keyMaterial, ReadOnlySpan<byte> magic, string plaintext)
    {
        // Rejects null, empty or whitespace-only text, so a package never carries an empty
        // payload.
        ArgumentException.ThrowIfNullOrWhiteSpace(plaintext);
        if (magic.Length != 4)
            throw new ArgumentException("Magic must be exactly 4 bytes.", nameof(magic));

        var key = DeriveKey(keyMaterial);
        var plainBytes = Encoding.UTF8.GetBytes(plaintext);
        // A fresh random nonce on each call means encrypting the same text twice gives different
        // packages.
        var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        var cipherText = new byte[plainBytes.Length];
        var tag = new byte[AesGcm.TagByteSizes.MaxSize];

        using (var aes = new AesGcm(key, tag.Length))
            aes.Encrypt(nonce, plainBytes, cipherText, tag);

        // Example: a 10-byte plaintext yields 4 + 1 + 12 + 16 + 10 = 43 bytes.
        var result = new byte[magic.Length + 1 + nonce.Length + tag.Length + cipherText.Length];
        var offset = 0;
        magic.CopyTo(result.AsSpan(offset));
        offset += magic.Length;
        result[offset++] = FormatVersion;
        nonce.CopyTo(result.AsSpan(offset));
        offset += nonce.Length;
        tag.CopyTo(result.AsSpan(offset));
        offset += tag.Length;
        cipherText.CopyTo(result.AsSpan(offset));
        return result;
    }

    public static string Decrypt(ReadOnlySpan<byte> keyMaterial, byte[] package) =>
        Decrypt(keyMaterial, package, DefaultMagic);

    public static string Decrypt(
        ReadOnlySpan<byte> keyMaterial,
        byte[] package,
        ReadOnlySpan<byte> expectedMagic)
    {
        ArgumentNullException.ThrowIfNull(package);
        // 33 bytes is the smallest accepted package, which holds an empty ciphertext.
        if (package.Length < 4 + 1 + AesGcm.NonceByteSizes.MaxSize + AesGcm.TagByteSizes.MaxSize)
            throw new InvalidOperationException("Protected package is too small or corrupt.");
        // The header is checked before any key work, so a different file type fails with a clear
        // message.
        if (!package.AsSpan(0, 4).SequenceEqual(expectedMagic))
            throw new InvalidOperationException("Protected package has an invalid header.");
        if (package[4] != FormatVersion)
            throw new InvalidOperationException($"Unsupported protected package version {package[4]}.");

        var key = DeriveKey(keyMaterial);
        var nonce = package.AsSpan(5, AesGcm.NonceByteSizes.MaxSize);
        var tag = package.AsSpan(5 + AesGcm.NonceByteSizes.MaxSize, AesGcm.TagByteSizes.MaxSize);
        var cipherText = package.AsSpan(5 + AesGcm.NonceByteSizes.MaxSize + AesGcm.TagByteSizes.MaxSize);
        var plainBytes = new byte[cipherText.Length];

        using (var aes = new AesGcm(key, AesGcm.TagByteSizes.MaxSize))
            aes.Decrypt(nonce, cipherText, tag, plainBytes);

        return Encoding.UTF8.GetString(plainBytes);
    }

    /// <summary>
    /// SHA-256 turns key material of any length into the 32-byte AES-256 key.
    /// </summary>
    private static byte[] DeriveKey(ReadOnlySpan<byte> keyMaterial) =>
        SHA256.HashData(keyMaterial);
}
