using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dalsavik.Connector.Stripe;

/// <summary>
/// Validates incoming Stripe webhook signatures using HMAC-SHA256.
/// Reference: https://docs.stripe.com/webhooks#verify-official-libraries
/// </summary>
public static class StripeSignatureValidator
{
    // Static helper with no injected logger — uses a NullLogger to satisfy LoggerExtensions.
    private static readonly ILogger _log = NullLogger.Instance;
    private static readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Returns true when the Stripe signature header matches the raw request body
    /// using the stored webhook signing secret.
    /// Header format: <c>t=&lt;timestamp&gt;,v1=&lt;hex-sig&gt;[,v0=&lt;legacy-sig&gt;,…]</c>
    /// </summary>
    public static bool IsValid(byte[] payload, string signatureHeader, string signingSecret, int toleranceSeconds = 300)
    {
        // Only the first t= entry counts; every v1= entry is tried and other schemes are ignored.
        var parts = signatureHeader.Split(',', StringSplitOptions.RemoveEmptyEntries);
        var timestampPart = parts.FirstOrDefault(p => p.StartsWith("t="));
        var v1Parts = parts.Where(p => p.StartsWith("v1=")).Select(p => p[3..]).ToList();

        if (timestampPart is null || v1Parts.Count == 0)
            return false;

        var timestamp = timestampPart[2..];

        if (!long.TryParse(timestamp, out var unixSeconds))
            return false;

        // Abs rejects future timestamps too: with the default 300, a header 301 seconds off either
        // way fails.
        var skew = Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - unixSeconds);
        if (skew > toleranceSeconds)
            return false;

        // The signed content is the timestamp text, a dot, then the raw bytes, e.g. "123."
        // followed by the body.
        var signedPayload = Encoding.UTF8.GetBytes(timestamp + ".").Concat(payload).ToArray();
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(signingSecret));
        // Lowercase hex so it compares equal to the lowercased header values.
        var expected = Convert.ToHexString(hmac.ComputeHash(signedPayload)).ToLower();

        var expectedBytes = Encoding.ASCII.GetBytes(expected);
        var matched = false;
        foreach (var sig in v1Parts)
        {
            var sigBytes = Encoding.ASCII.GetBytes(sig.ToLowerInvariant());
            // FixedTimeEquals plus |= with no early exit keeps timing the same whichever signature
            // matches.
            matched |= CryptographicOperations.FixedTimeEquals(sigBytes, expectedBytes);
        }
        return matched;
    }

    /// <summary>
    /// Returns true when eventType matches the event filter pattern.
    /// Supports exact match and prefix wildcard: "checkout.session.*" matches "checkout.session.completed".
    /// </summary>
    public static bool PassesEventFilter(string? eventType, string? filter)
    {
        if (string.IsNullOrWhiteSpace(filter))
            return true;
        if (eventType is null)
            return false;

        if (filter.EndsWith(".*", StringComparison.Ordinal))
            return eventType.StartsWith(filter[..^2], StringComparison.OrdinalIgnoreCase);
        return eventType.Equals(filter, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Parses the raw JSON body of a Stripe webhook event into a <see cref="StripeWebhookPayload"/>.
    /// Returns null on invalid JSON.
    /// </summary>
    public static StripeWebhookPayload? ParseEventBody(string rawBody)
    {
        try
        {
            using var doc = JsonDocument.Parse(rawBody);
            var root = doc.RootElement;

            var type = root.TryGetProperty("type", out var t) ? t.GetString() : null;
            var id   = root.TryGetProperty("id",   out var i) ? i.GetString() : null;
            var live = root.TryGetProperty("livemode", out var lm) && lm.GetBoolean();

            object? dataObj = null;
            if (root.TryGetProperty("data", out var data) && data.TryGetProperty("object", out var obj))
                dataObj = JsonSerializer.Deserialize<object>(obj.GetRawText(), _json);

            // Missing type or id become empty strings; the last value is the local receive time in
            // round-trip format, not a field of the event.
            return new StripeWebhookPayload(type ?? "", id ?? "", dataObj, live, DateTimeOffset.UtcNow.ToString("O"));
        }
        catch (JsonException ex)
        {
            LoggerExtensions.LogDebug(_log, ex, "[stripe] Webhook event body parse failed.");
            return null;
        }
    }
}
