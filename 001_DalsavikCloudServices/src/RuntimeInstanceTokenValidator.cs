/*
 * Finds the active runtime instance whose stored key hash matches the hash of a presented token.
 * Either the current hash or a previous hash whose expiry is still in the future is accepted.
 * FindByToken scans an in-memory sequence with fixed-time comparison. FindByTokenAsync queries the
 * database in two steps, current key first, and loads Owner.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Dalsavik.Cloud.Data;

namespace Dalsavik.Cloud.Services;

/// <summary>
/// Validates per-instance agent tokens, including the time-bound previous-key
/// rotation grace window.
/// </summary>
public static class RuntimeInstanceTokenValidator
{
    public static RuntimeInstance? FindByToken(IEnumerable<RuntimeInstance> candidates, string token)
    {
        var tokenHash = ApiKeyHasher.HashApiKey(token);
        // Both hashes are compared as the UTF-8 bytes of their string form.
        var tokenHashBytes = Encoding.UTF8.GetBytes(tokenHash);
        var now = DateTime.UtcNow;

        foreach (var inst in candidates)
        {
            if (!inst.IsActive)
                continue;

            // The current key is tested before the previous one, and the first matching instance
            // in enumeration order wins.
            if (FixedTimeEqualsHash(inst.ApiKeyHash, tokenHashBytes))
                return inst;

            if (inst.PreviousApiKeyHash is not null &&
                inst.PreviousApiKeyExpiresAt is { } expires &&
                expires > now &&
                FixedTimeEqualsHash(inst.PreviousApiKeyHash, tokenHashBytes))
                return inst;
        }

        return null;
    }

    public static async Task<RuntimeInstance?> FindByTokenAsync(
        DbSet<RuntimeInstance> instances,
        string token,
        CancellationToken ct = default)
    {
        var tokenHash = ApiKeyHasher.HashApiKey(token);

        // This match is an equality test inside the database query, not a fixed-time comparison.
        var instance = await instances
            .Include(i => i.Owner)
            .FirstOrDefaultAsync(i => i.IsActive && i.ApiKeyHash == tokenHash, ct);
        if (instance != null)
            return instance;

        var now = DateTime.UtcNow;
        // The previous-key query runs only when no current key matched.
        var previous = await instances
            .Include(i => i.Owner)
            .FirstOrDefaultAsync(
                i => i.IsActive &&
                     i.PreviousApiKeyHash == tokenHash &&
                     i.PreviousApiKeyExpiresAt != null &&
                     i.PreviousApiKeyExpiresAt > now,
                ct);

        return previous;
    }

    private static bool FixedTimeEqualsHash(string storedHash, byte[] tokenHashBytes)
    {
        var storedHashBytes = Encoding.UTF8.GetBytes(storedHash);
        // FixedTimeEquals returns false at once for differing lengths, so only equal-length inputs
        // take content-independent time.
        return CryptographicOperations.FixedTimeEquals(tokenHashBytes, storedHashBytes);
    }
}
