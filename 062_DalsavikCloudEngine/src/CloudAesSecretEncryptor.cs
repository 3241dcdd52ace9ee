/*
 * Encrypts and decrypts string secrets with AES-GCM under a key hashed from configuration, writing
 * prefixed text that Decrypt parses back. Encrypt returns null, empty and already-prefixed values
 * unchanged, and Decrypt does the same for null, empty and unprefixed ones.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Dalsavik.Core.Security;

namespace Dalsavik.Cloud.Engine;

/// <summary>
/// Production <see cref="ISecretEncryptor"/> backed by AES-256-GCM using a SHA-256
/// derived key from <c>Cloud:EncryptionKey</c> configuration.
/// </summary>
/// <remarks>
/// Wire format: <c>__enc__:&lt;base64(nonce)&gt;.&lt;base64(ciphertext)&gt;.&lt;base64(tag)&gt;</c>.
/// </remarks>
public sealed class CloudAesSecretEncryptor : ISecretEncryptor
{
    private const string Prefix = "__enc__:";
    private readonly byte[] _key;

    public CloudAesSecretEncryptor(IConfiguration configuration, IHostEnvironment env)
    {
        var raw = configuration["Cloud:EncryptionKey"];
        if (string.IsNullOrWhiteSpace(raw))
        {
            if (!env.IsDevelopment())
            {
                throw new InvalidOperationException(
                    "Cloud:EncryptionKey must be configured in non-Development environments.");
            }
            // Only reached in Development: this key depends on the machine name, so values
            // encrypted here do not decrypt on another machine.
            raw = "Dalsavik-Landing-Dev-" + Environment.MachineName;
        }

        // SHA-256 always yields 32 bytes, so AES-256 is used whatever the configured key's length.
        _key = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(raw));
    }

    public bool IsEncrypted(string value) => value.StartsWith(Prefix, StringComparison.Ordinal);

    public string Encrypt(string plaintext)
    {
        if (string.IsNullOrEmpty(plaintext)) return plaintext;
        if (IsEncrypted(plaintext)) return plaintext;

        // MaxSize gives a 12-byte nonce and a 16-byte tag; a new random nonce per call makes equal
        // plaintexts encrypt differently.
        var nonce = new byte[AesGcm.NonceByteSizes.MaxSize];
        var tag = new byte[AesGcm.TagByteSizes.MaxSize];
        var data = System.Text.Encoding.UTF8.GetBytes(plaintext);
        // GCM ciphertext has the plaintext's length: "abc" gives 3 bytes and a 54-character result
        // (8 prefix, 16 nonce, 4 cipher, 24 tag, 2 dots).
        var cipher = new byte[data.Length];

        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(_key, tag.Length);
        aes.Encrypt(nonce, data, cipher, tag);

        return $"{Prefix}{Convert.ToBase64String(nonce)}.{Convert.ToBase64String(cipher)}.{Convert.ToBase64String(tag)}";
    }

    public string Decrypt(string ciphertext)
    {
        if (string.IsNullOrEmpty(ciphertext)) return ciphertext;
        if (!IsEncrypted(ciphertext)) return ciphertext;

        var body = ciphertext[Prefix.Length..];
        // Base64 never contains '.', so a well-formed body splits into exactly three parts.
        var parts = body.Split('.');
        if (parts.Length != 3)
        {
            throw new InvalidOperationException("Invalid ciphertext format.");
        }

        var nonce = Convert.FromBase64String(parts[0]);
        var cipher = Convert.FromBase64String(parts[1]);
        var tag = Convert.FromBase64String(parts[2]);
        var plain = new byte[cipher.Length];

        using var aes = new AesGcm(_key, tag.Length);
        // Throws a CryptographicException when the tag does not match, as with a wrong key or
        // altered text.
        aes.Decrypt(nonce, cipher, tag, plain);

        return System.Text.Encoding.UTF8.GetString(plain);
    }
}
