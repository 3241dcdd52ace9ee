/*
 * Turns the claims from an external sign-in into a normalized profile, and keeps a sign-in result
 * under a random one-time code for two minutes. The caller stores an ExternalAuthCompletionPayload
 * and gets back a URL-safe code. An ExternalAuthCompleteRequest carrying that code can then be
 * redeemed once. Redeeming removes the entry whether or not it has expired, so a code works at
 * most once.
 */
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Security.Cryptography;

namespace Dalsavik.Cloud.Services.Auth;

public sealed record ExternalAuthProfile(
    string Email,
    string DisplayName,
    string Provider,
    string ProviderKey);

public static class ExternalAuthClaims
{
    public static ExternalAuthProfile? ReadProfile(ClaimsPrincipal principal, string provider, string providerKey)
    {
        // Claim order matters: the standard email claim wins, then the raw "email" claim.
        // preferred_username is not read: the user chooses it, so it proves no address.
        var email = principal.FindFirstValue(ClaimTypes.Email)
            ?? principal.FindFirstValue("email");
        if (string.IsNullOrWhiteSpace(email))
            return null;
        // This runs before the Split below, so a fallback name is always lowercase.
        email = email.Trim().ToLowerInvariant();

        var name = principal.FindFirstValue(ClaimTypes.Name)
            ?? principal.FindFirstValue("name")
            ?? email.Split('@')[0];

        // A name claim that is present but whitespace-only is not replaced by the fallback; Trim
        // turns it into an empty DisplayName.
        return new ExternalAuthProfile(email, name.Trim(), provider, providerKey);
    }
}

public sealed class ExternalAuthCompleteRequest
{
    public string? Code { get; set; }
    public string? ClientType { get; set; }
    public string? AgentId { get; set; }
}

public sealed class ExternalAuthCompletionPayload
{
    public required string Token { get; init; }
    public string? RefreshToken { get; init; }
    public required string UserId { get; init; }
    public required string DisplayName { get; init; }
    public required string Role { get; init; }
    public required string ExpiresAt { get; init; }
    public bool MustChangePassword { get; init; }

    /// <summary>License tier: Free, Full, or Enterprise.</summary>
    public string? LicenseTier { get; init; }

    /// <summary>License expiry as ISO 8601 string, null for perpetual.</summary>
    public string? LicenseExpiresAt { get; init; }

    public string? Error { get; init; }

    /// <summary>When true, the client should offer Cloud Studio navigation (de-emphasised).</summary>
    public bool StudioHandoff { get; init; }

    public string? Email { get; init; }
    public string? OAuthProvider { get; init; }
    public string? OAuthProviderKey { get; init; }

    /// <summary>True when a Cloud Operator Dalsavik account was auto-created on first sign-up.</summary>
    public bool CloudProvisioned { get; init; }

    public bool CloudPendingApproval { get; init; }
    public string? CloudPendingMessage { get; init; }
}

public sealed class ExternalAuthCompletionStore
{
    private static readonly TimeSpan Ttl = TimeSpan.FromMinutes(2);
    private readonly ConcurrentDictionary<string, (ExternalAuthCompletionPayload Payload, DateTime ExpiresAt)> _codes = new();

    public string Store(ExternalAuthCompletionPayload payload)
    {
        // The 24 random bytes encode to exactly 32 Base64 characters with no padding. Swapping '+'
        // and '/' for '-' and '_' makes the code safe to put in a URL.
        var code = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24))
            .Replace("+", "-", StringComparison.Ordinal)
            .Replace("/", "_", StringComparison.Ordinal)
            .TrimEnd('=');

        _codes[code] = (payload, DateTime.UtcNow.Add(Ttl));
        // Expired entries are purged only when a new code is stored, so they stay in memory until
        // the next Store call or until they are redeemed.
        PurgeExpired();
        return code;
    }

    public ExternalAuthCompletionPayload? Redeem(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return null;

        // The entry is removed before its expiry is checked. A redeemed or expired code is gone
        // after the first attempt, and of two concurrent callers only one gets the entry.
        if (!_codes.TryRemove(code.Trim(), out var entry))
            return null;

        // An entry is still valid at its exact expiry instant; only a strictly earlier ExpiresAt
        // counts as expired.
        if (entry.ExpiresAt < DateTime.UtcNow)
            return null;

        return entry.Payload;
    }

    private void PurgeExpired()
    {
        var now = DateTime.UtcNow;
        foreach (var kv in _codes)
        {
            if (kv.Value.ExpiresAt < now)
                _codes.TryRemove(kv.Key, out _);
        }
    }
}
