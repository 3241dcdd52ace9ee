using System;

namespace Dalsavik.Core;

/// <summary>Dalsavik public web origin rules for platform + cloud workers (apex vs www).</summary>
public static class DalsavikPublicOrigin
{
    public const string DefaultApexBase = "https://dalsavik.com";
    public const string DefaultApexHost = "dalsavik.com";

    public static string? NormalizeControlPlaneBase(string? url, string? publicBaseUrl = null)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        var trimmed = url.Trim().TrimEnd('/');
        if (trimmed.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
        {
            trimmed = trimmed[..^4].TrimEnd('/');
        }

        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var parsed))
        {
            return trimmed;
        }

        if (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps)
        {
            return trimmed;
        }

        if (!IsDalsavikPublicHost(parsed.Host))
        {
            return trimmed;
        }

        var host = DefaultApexHost;
        if (!string.IsNullOrWhiteSpace(publicBaseUrl) &&
            Uri.TryCreate(publicBaseUrl.Trim(), UriKind.Absolute, out var publicUri) &&
            IsDalsavikPublicHost(publicUri.Host))
        {
            // This host passed the same apex check, so it can differ from the default only in
            // letter case.
            host = StripWww(publicUri.Host);
        }

        return $"https://{host}";
    }

    /// <summary>Apex or www.</summary>
    public static bool IsDalsavikPublicHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        return StripWww(host).Equals(DefaultApexHost, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsLoopbackHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        var normalized = host.Trim().ToLowerInvariant();
        return normalized is "localhost" or "127.0.0.1" or "::1" or "[::1]";
    }

    public static string StripWww(string host) =>
        host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host[4..] : host;

    /// <summary>
    /// Dalsavik OAuth callbacks must use the dashboard public host (apex) on the public web,
    /// but stay on loopback when the browser already uses localhost.
    /// </summary>
    public static bool ShouldForceOAuthRedirectUri(string? requestHost, string publicBaseUrl)
    {
        if (string.IsNullOrWhiteSpace(requestHost) || string.IsNullOrWhiteSpace(publicBaseUrl))
        {
            return false;
        }

        if (!Uri.TryCreate(publicBaseUrl.Trim(), UriKind.Absolute, out var publicUri))
        {
            return false;
        }

        var requestCanonical = StripWww(requestHost);
        var publicCanonical = StripWww(publicUri.Host);

        // Any mix of apex and www on the two sides counts as one host, so www requests are forced
        // onto the public base.
        if (IsDalsavikPublicHost(requestHost) && IsDalsavikPublicHost(publicUri.Host))
        {
            return true;
        }

        if (IsLoopbackHost(requestHost) && IsLoopbackHost(publicUri.Host))
        {
            return requestCanonical.Equals(publicCanonical, StringComparison.OrdinalIgnoreCase);
        }

        // Otherwise hosts must match ignoring case and a leading www, so a localhost request
        // against a dalsavik.com base returns false.
        return requestCanonical.Equals(publicCanonical, StringComparison.OrdinalIgnoreCase);
    }
}
