/*
 * Keeps an external sign-in's return URL and signup intent under a random id while the user is
 * away at the identity provider. Get only reads an entry and leaves it in place, so it can be
 * looked up more than once. Redeem reads the entry and then removes it. Expired entries are
 * dropped when they are looked up, and the whole dictionary is swept on each Store.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using AspNet.Security.OAuth.LinkedIn;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.Google;
using Microsoft.AspNetCore.Authentication.MicrosoftAccount;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Dalsavik.Core;

namespace Dalsavik.Cloud.Services.Auth;

/// <summary>Carries onward destination and optional desktop-signup intent across external IdP sign-in.</summary>
public sealed class ExternalAuthChallengeContext
{
    public required string ReturnUrl { get; init; }
    public bool Register { get; init; }
    public bool StudioHandoff { get; init; }
    public string? ClientType { get; init; }
    public string? AgentId { get; init; }

    /// <summary>On-prem desktop web register tab — create Cloud Operator when email is first time.</summary>
    public bool CreateCloudAccount { get; init; }

    /// <summary>
    /// Defaults to "Free" unless the caller sets another tier.
    /// </summary>
    public string LicenseTier { get; init; } = "Free";
    public string? PackageId { get; init; }
    public string? BindingMode { get; init; }
}

public sealed class ExternalAuthChallengeStore
{
    /// <summary>
    /// Challenge entries live 15 minutes, matching the external cookie lifetime set in
    /// AddDalsavikOnPremExternalCookie.
    /// </summary>
    private static readonly TimeSpan Ttl = TimeSpan.FromMinutes(15);
    private readonly ConcurrentDictionary<string, (ExternalAuthChallengeContext Context, DateTime ExpiresAt)> _items = new();

    public string Store(ExternalAuthChallengeContext context)
    {
        // The 18 random bytes encode to 24 URL-safe characters with no padding. This id is shorter
        // than the completion code.
        var id = Convert.ToBase64String(RandomNumberGenerator.GetBytes(18))
            .Replace("+", "-", StringComparison.Ordinal)
            .Replace("/", "_", StringComparison.Ordinal)
            .TrimEnd('=');

        _items[id] = (context, DateTime.UtcNow.Add(Ttl));
        PurgeExpired();
        return id;
    }

    public ExternalAuthChallengeContext? Get(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return null;

        // The id is trimmed before the lookup, so surrounding whitespace added in transit still
        // matches the stored key.
        if (!_items.TryGetValue(id.Trim(), out var entry))
            return null;

        if (entry.ExpiresAt < DateTime.UtcNow)
        {
            // An expired entry found on lookup is removed at once rather than waiting for the next
            // Store sweep.
            _items.TryRemove(id.Trim(), out _);
            return null;
        }

        return entry.Context;
    }

    public void Remove(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return;
        _items.TryRemove(id.Trim(), out _);
    }

    public ExternalAuthChallengeContext? Redeem(string id)
    {
        // Returns null for a blank, unknown or expired id, and removes the entry only when a
        // context was found.
        var ctx = Get(id);
        if (ctx != null)
            Remove(id);
        return ctx;
    }

    private void PurgeExpired()
    {
        var now = DateTime.UtcNow;
        // A ConcurrentDictionary can be enumerated while entries are removed; the enumerator does
        // not throw.
        foreach (var kv in _items)
        {
            if (kv.Value.ExpiresAt < now)
                _items.TryRemove(kv.Key, out _);
        }
    }
}
