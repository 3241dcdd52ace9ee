using Microsoft.Extensions.Configuration;
using Dalsavik.Core;

namespace Dalsavik.Api.Services.Cloud;

/// <summary>
/// Configurable URLs for cloud tunnel proxy and relay upstream.
/// Remote mode uses <see cref="DefaultMonitoringUrl"/> unless overridden.
/// </summary>
public static class CloudUrlResolver
{
    /// <summary>Public monitoring dashboard.</summary>
    public const string DefaultMonitoringUrl = "https://dalsavik.com";

    /// <summary>
    /// Monitoring dashboard origin (inbound webhooks, login redirects).
    /// Cloud runtime agents use <see cref="ResolveControlPlaneUrl"/>.
    /// </summary>
    public static string ResolveMonitoringUrl(IConfiguration config)
    {
        // Cloud:BaseUrl takes precedence over Cloud:ControlPlaneUrl here, while ResolveAuthBaseUrl
        // uses the reverse order.
        var baseUrl = config["Cloud:BaseUrl"]?.Trim().TrimEnd('/');
        if (!string.IsNullOrWhiteSpace(baseUrl))
            return DalsavikPublicOrigin.NormalizeControlPlaneBase(baseUrl) ?? baseUrl;

        var controlPlane = ResolveControlPlaneUrl(config);
        if (controlPlane is not null)
            return controlPlane;

        return DefaultMonitoringUrl;
    }

    /// <summary>
    /// Cloud control-plane API base for on-prem auth proxy and agent provisioning.
    /// </summary>
    public static string? ResolveAuthBaseUrl(IConfiguration config)
    {
        var controlPlane = ResolveControlPlaneUrl(config);
        if (controlPlane is not null)
            return controlPlane;

        // Returns null when neither setting is present; there is no default here.
        return DalsavikPublicOrigin.NormalizeControlPlaneBase(
            config["Cloud:BaseUrl"]?.Trim().TrimEnd('/'));
    }

    /// <summary>
    /// Explicit cloud API base for <c>configSnippet.controlPlaneUrl</c> (Cloud:ControlPlaneUrl).
    /// Null when unset — caller falls back to monitoring URL.
    /// </summary>
    public static string? ResolveControlPlaneUrl(IConfiguration config)
    {
        var explicitControlPlane = config["Cloud:ControlPlaneUrl"];
        if (!string.IsNullOrWhiteSpace(explicitControlPlane))
            return DalsavikPublicOrigin.NormalizeControlPlaneBase(explicitControlPlane.Trim().TrimEnd('/'));

        return null;
    }

    /// <summary>
    /// True when the URL matches the configured control plane, or the monitoring URL when that is loopback.
    /// </summary>
    public static bool IsTrustedControlPlaneRequest(IConfiguration config, string? requestUrl)
    {
        if (!Uri.TryCreate(requestUrl, UriKind.Absolute, out var requestUri))
            return false;

        var controlPlane = ResolveControlPlaneUrl(config);
        if (controlPlane is not null && UrlsEquivalent(requestUri, controlPlane))
            return true;

        var monitoring = ResolveMonitoringUrl(config);
        // The monitoring URL is trusted only on loopback, so the public default is never accepted
        // as a control plane without explicit config.
        return UrlsEquivalent(requestUri, monitoring) && IsLoopbackUrl(monitoring);
    }

    public static bool IsLoopbackUrl(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return false;
        return IsLoopbackHost(uri.Host);
    }

    public static bool UrlsEquivalent(Uri requestUri, string trustedBase)
    {
        if (!Uri.TryCreate(trustedBase, UriKind.Absolute, out var trusted))
            return false;
        if (!string.Equals(requestUri.Scheme, trusted.Scheme, StringComparison.OrdinalIgnoreCase))
            return false;
        if (requestUri.Port != trusted.Port)
            return false;
        return string.Equals(NormalizeHost(requestUri.Host), NormalizeHost(trusted.Host), StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeHost(string host)
    {
        var lower = host.ToLowerInvariant();
        return lower is "127.0.0.1" or "::1" ? "localhost" : lower;
    }

    private static bool IsLoopbackHost(string host)
    {
        var lower = host.ToLowerInvariant();
        return lower is "localhost" or "127.0.0.1" or "::1";
    }
}
