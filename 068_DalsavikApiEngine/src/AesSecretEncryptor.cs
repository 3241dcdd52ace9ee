using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Security;
using System.Security.Cryptography;

namespace Dalsavik.Api.Engine;

/// <summary>
/// Encrypts and decrypts sensitive credentials (API keys, passwords, bearer tokens)
/// stored on Bridge and Worker entities using AES-256-GCM.
///
/// Ciphertext format produced by <see cref="Encrypt"/>:
///   __enc__:&lt;base64-nonce&gt;.&lt;base64-ciphertext&gt;.&lt;base64-tag&gt;
///
/// The key is derived from the "Credentials:EncryptionKey" configuration value
/// using SHA-256, so any input string length is accepted.
/// In Development environments, if no key is configured, a machine-name-derived
/// fallback key is used and a warning is logged.
/// </summary>
public sealed class AesSecretEncryptor : ISecretEncryptor
{
    private const string Prefix = "__enc__:";
    private const string PersistedKeyFileName = "credentials.key";
    private readonly byte[] _key;

    /// <summary>True when a fallback (machine-name) key is in use — non-Development never falls back.</summary>
    public bool UsingFallbackKey { get; }

    public AesSecretEncryptor(IConfiguration configuration, ILogger<AesSecretEncryptor> logger, IHostEnvironment env)
    {
        var rawKey = configuration["Credentials:EncryptionKey"];

        if (string.IsNullOrWhiteSpace(rawKey))
        {
            if (env.IsDevelopment())
            {
                UsingFallbackKey = true;
                var fallback = "Dalsavik-Dev-" + Environment.MachineName;
                _key = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(fallback));
                logger.LogWarning(
                    "[Security] Credentials:EncryptionKey is not configured. Using an insecure machine-name fallback key (Development only). " +
                    "Secrets encrypted with this key are NOT portable and will be permanently lost if the machine name changes or the database is moved. " +
                    "Set Credentials:EncryptionKey to a stable random value before going to production.");
                // _key is already set, so the final hashing step is skipped.
                return;
            }

            // Desktop shell / Production: persist a random key under the app data directory (same tree as SQLite by default).
            rawKey = TryLoadOrCreatePersistedKey(configuration, logger);
            if (string.IsNullOrWhiteSpace(rawKey))
            {
                logger.LogCritical(
                    "[Security] FATAL: Credentials:EncryptionKey is not configured and a persisted key could not be created.");
                throw new InvalidOperationException(
                    "Credentials:EncryptionKey must be configured in non-Development environments (current: " +
                    env.EnvironmentName + "). Set it in appsettings.json, environment variables, or allow Dalsavik to create " +
                    "credentials.key under the data directory.");
            }
        }

        // SHA-256 always yields 32 bytes, so the AES key is 256-bit whatever the length of rawKey.
        // The persisted key's 44-character Base64 text is hashed, not decoded. Changing this
        // derivation makes every stored value undecryptable.
        _key = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(rawKey));
    }

    /// <summary>Reads or creates <c>credentials.key</c> — prefers sibling <c>config</c> next to configured Sqlite:Path, else LocalAppData/Dalsavik/config.</summary>
    private static string? TryLoadOrCreatePersistedKey(IConfiguration configuration, ILogger logger)
    {
        try
        {
            var dir = ResolveKeyDirectory(configuration);
            Directory.CreateDirectory(dir);
            var keyPath = Path.Combine(dir, PersistedKeyFileName);
            if (File.Exists(keyPath))
            {
                // Trim drops a trailing newline from an edited file. An empty or whitespace-only
                // file is overwritten with a new key, and values encrypted under the old key can
                // no longer be decrypted.
                var existing = File.ReadAllText(keyPath).Trim();
                if (existing.Length > 0)
                    return existing;
            }

            var generated = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            File.WriteAllText(keyPath, generated);
            logger.LogInformation(
                "[Security] Generated Credentials encryption key at '{Path}' (desktop Production auto-provision).", keyPath);
            return generated;
        }
        catch (Exception ex)
        {
            // Any I/O failure yields null, which makes the constructor throw.
            logger.LogError(ex, "[Security] Failed to load/create persisted Credentials encryption key.");
            return null;
        }
    }

    /// <summary>
    /// When Sqlite:Path exists (e.g. data/dalsavik.db), config lives beside it under ../config.
    /// Otherwise uses LocalApplicationData/Dalsavik/config (desktop default).
    /// </summary>
    private static string ResolveKeyDirectory(IConfiguration configuration)
    {
        var sqlitePath = configuration["Sqlite:Path"]?.Trim();
        if (!string.IsNullOrWhiteSpace(sqlitePath))
        {
            try
            {
                // A relative path resolves against the current directory. "data/x.db" puts the key
                // in "data/config" under it.
                var full = Path.GetFullPath(sqlitePath);
                var dbDir = Path.GetDirectoryName(full);
                if (!string.IsNullOrEmpty(dbDir))
                    return Path.Combine(dbDir, "config");
            }
            catch
            {
                // ignore invalid paths and fall through
            }
        }

        var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(baseDir, "Dalsavik", "config");
    }

    /// <summary>Returns true for values already encrypted by this encryptor; false for plain-text secrets.</summary>
    public bool IsEncrypted(string value) => value.StartsWith(Prefix);

    /// <summary>Encrypts <paramref name="plaintext"/>. Empty strings and already-encrypted values are returned unchanged.</summary>
    public string Encrypt(string plaintext)
    {
        if (string.IsNullOrEmpty(plaintext))
            return plaintext;

        // This makes Encrypt idempotent. Any input beginning with the prefix is stored as given.
        if (IsEncrypted(plaintext))
            return plaintext;

        // MaxSize gives a 12-byte nonce and a 16-byte tag. A fresh random nonce on every call
        // keeps a nonce from repeating under the same key.
        var nonce = new byte[AesGcm.NonceByteSizes.MaxSize];
        var tag = new byte[AesGcm.TagByteSizes.MaxSize];
        var source = System.Text.Encoding.UTF8.GetBytes(plaintext);
        // GCM adds no padding, so the ciphertext is exactly as long as the UTF-8 plaintext: "abc"
        // gives 3 bytes.
        var cipher = new byte[source.Length];

        RandomNumberGenerator.Fill(nonce);

        using var aesGcm = new AesGcm(_key, tag.Length);
        aesGcm.Encrypt(nonce, source, cipher, tag);

        return $"{Prefix}{Convert.ToBase64String(nonce)}.{Convert.ToBase64String(cipher)}.{Convert.ToBase64String(tag)}";
    }

    /// <summary>Decrypts a previously <see cref="Encrypt"/>-produced value. Unencrypted strings are returned unchanged.</summary>
    public string Decrypt(string ciphertext)
    {
        if (string.IsNullOrEmpty(ciphertext))
            return ciphertext;

        // Values without the prefix are returned as stored plaintext.
        if (!IsEncrypted(ciphertext))
            return ciphertext;

        var payload = ciphertext[Prefix.Length..];
        // Base64 never contains '.', so the split is unambiguous and a well-formed value has
        // exactly three parts.
        var parts = payload.Split('.', StringSplitOptions.None);
        if (parts.Length != 3)
            throw new InvalidOperationException("Invalid ciphertext format.");

        var nonce = Convert.FromBase64String(parts[0]);
        var cipher = Convert.FromBase64String(parts[1]);
        var tag = Convert.FromBase64String(parts[2]);
        var target = new byte[cipher.Length];

        // The tag size is read from the stored value. The constructor rejects sizes AES-GCM does
        // not allow.
        using var aesGcm = new AesGcm(_key, tag.Length);
        // Throws a CryptographicException when the key differs or any part was altered, instead of
        // returning wrong text.
        aesGcm.Decrypt(nonce, cipher, tag, target);

        return System.Text.Encoding.UTF8.GetString(target);
    }
}
