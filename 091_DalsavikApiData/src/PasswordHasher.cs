/*
 * Hashes and checks passwords with PBKDF2-SHA256, and makes random passwords and recovery keys.
 * Hash writes a new salt and the derived bytes into one versioned string. Verify splits that
 * string and derives again with the stored salt. The stored hash's decoded length sets how many
 * bytes to derive, and the two results are compared in fixed time. Both paths share the same
 * Pbkdf2 helper and iteration count.
 */
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dalsavik.Api.Data;

/// <summary>
/// PBKDF2-SHA256 password hashing. Stores salt + hash together in one string:
///   v1$&lt;base64-salt&gt;$&lt;base64-hash&gt;
/// </summary>
public static class PasswordHasher
{
    private const int SaltSize    = 16;
    private const int HashSize    = 32;
    private const int Iterations  = 310_000;
    private const string Version  = "v1";
    private static readonly ILogger _log = NullLogger.Instance;

    public static string Hash(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var hash = Pbkdf2(password, salt, Iterations, HashSize);
        // With a 16-byte salt and a 32-byte hash, the result is "v1$" plus 24 base64 characters,
        // "$", then 44 base64 characters.
        return $"{Version}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    public static bool Verify(string password, string storedHash)
    {
        if (string.IsNullOrEmpty(storedHash)) return false;
        // Base64 never contains '$', so a well-formed value splits into exactly three parts.
        // Anything else, or another version tag, fails verification instead of throwing.
        var parts = storedHash.Split('$');
        if (parts.Length != 3 || parts[0] != Version) return false;

        byte[] salt;
        byte[] expected;
        try
        {
            salt     = Convert.FromBase64String(parts[1]);
            expected = Convert.FromBase64String(parts[2]);
        }
        catch (FormatException fex)
        {
            // The logger is NullLogger.Instance, so this message is dropped unless the field is
            // changed.
            _log.LogDebug(fex, "[PasswordHasher] Stored hash has invalid base64 segments.");
            return false;
        }

        // Deriving expected.Length bytes keeps the comparison length-matched even if the stored
        // hash was made with a different output size. The iteration count is always the current
        // constant.
        var actual = Pbkdf2(password, salt, Iterations, expected.Length);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    /// <summary>
    /// Generates a cryptographically random password of the given length
    /// using a safe character set (no ambiguous chars like 0/O, 1/l/I).
    /// </summary>
    public static string GenerateRandom(int length = 16)
    {
        const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghjkmnpqrstuvwxyz23456789!@#$%^&*";
        var bytes = RandomNumberGenerator.GetBytes(length);
        // The set has 63 characters, so each random byte maps to chars[b % 63]. For example, byte
        // 200 gives index 11, which is 'M'. A length of 0 yields an empty string.
        return new string(bytes.Select(b => chars[b % chars.Length]).ToArray());
    }

    /// <summary>Generates a recovery key — 16 random bytes as hex.</summary>
    public static string GenerateRecoveryKey()
        => Convert.ToHexString(RandomNumberGenerator.GetBytes(SaltSize));

    /// <summary>SHA256 hash a recovery key for storage.</summary>
    public static string Sha256Hex(string plaintext)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(plaintext);
        // Returns 64 uppercase hex characters. The same input always gives the same output, so
        // stored keys can be matched by comparing these strings.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
    }

    private static byte[] Pbkdf2(string password, byte[] salt, int iterations, int outputBytes)
    {
        // The using statement disposes the derive-bytes instance once the requested bytes are
        // read.
        using var pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA256);
        return pbkdf2.GetBytes(outputBytes);
    }
}
