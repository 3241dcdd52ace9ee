using System.Security.Cryptography;
using System.Text;

namespace Dalsavik.Cloud.Services;

/// <summary>
/// Hashes agent API keys for storage and lookup. Never persist raw keys — store the SHA-256 hex string.
/// </summary>
public static class ApiKeyHasher
{
    /// <summary>Stored in <see cref="Dalsavik.Cloud.Data.RuntimeInstance.ApiKeyHash"/> for Dalsavik session-auth registrations (no API key).</summary>
    public const string SessionAuthPrefix = "session-auth:";

    /// <summary>
    /// Lowercase hex of SHA-256 over the UTF-8 bytes. Lookups must hash the same way to match
    /// stored values.
    /// </summary>
    public static string HashApiKey(string apiKey)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(apiKey));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// A null instance id is hashed as the empty string. The result is deterministic per id.
    /// </summary>
    public static string SessionAuthPlaceholder(string instanceId) =>
        SessionAuthPrefix + HashApiKey(instanceId ?? "");
}
