/*
 * Chooses the base URL agents use for heartbeats from configuration and the current request. An
 * explicit Cloud:HeartbeatPublicUrl wins. Otherwise a request on a loopback or private-network
 * host gets its own origin back. Next comes Cloud:BaseUrl when present and parseable, and the
 * request origin is the last resort. Configured values pass through
 * DalsavikPublicOrigin.NormalizeControlPlaneBase and are used unchanged when it returns null.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using System.Net;
using Dalsavik.Core;

namespace Dalsavik.Cloud.Services
{
    /// <summary>
    /// Resolves the public control-plane origin for agent heartbeats.
    /// </summary>
    public static class CloudPublicUrlResolver
    {
        public static string ResolveHeartbeatBaseUrl(IConfiguration config, HttpRequest request)
        {
            var configuredPublicBase = config["Cloud:HeartbeatPublicUrl"]?.Trim().TrimEnd('/');
            if (!string.IsNullOrWhiteSpace(configuredPublicBase))
            {
                // Authentication:PublicBaseUrl is the second argument when set, otherwise the
                // heartbeat URL itself.
                return DalsavikPublicOrigin.NormalizeControlPlaneBase(
                           configuredPublicBase,
                           config["Authentication:PublicBaseUrl"] ?? configuredPublicBase)
                       ?? configuredPublicBase;
            }

            var serverBase = $"{request.Scheme}://{request.Host}".TrimEnd('/');
            if (IsLoopback(serverBase)
                || Uri.TryCreate(serverBase, UriKind.Absolute, out var hostForPrivateCheck)
                && IsPrivateNetworkHost(hostForPrivateCheck.Host))
            {
                return serverBase;
            }

            var configuredBase = config["Cloud:BaseUrl"]?.Trim().TrimEnd('/');
            // A public HTTPS base URL is preferred even when the request arrived under a different
            // public host.
            if (IsPublicHttpsUrl(configuredBase))
            {
                return DalsavikPublicOrigin.NormalizeControlPlaneBase(
                           configuredBase,
                           config["Authentication:PublicBaseUrl"] ?? configuredBase)
                       ?? configuredBase!;
            }

            if (string.IsNullOrWhiteSpace(configuredBase))
            {
                return DalsavikPublicOrigin.NormalizeControlPlaneBase(serverBase, null) ?? serverBase;
            }

            if (!Uri.TryCreate(configuredBase, UriKind.Absolute, out var configured)
                || !Uri.TryCreate(serverBase, UriKind.Absolute, out var requestUri))
            {
                return DalsavikPublicOrigin.NormalizeControlPlaneBase(serverBase, null) ?? serverBase;
            }

            // From here a parseable Cloud:BaseUrl that failed the public HTTPS check, such as a
            // plain http address, is returned whether or not its host matches the request host.
            if (string.Equals(configured.Host, requestUri.Host, StringComparison.OrdinalIgnoreCase))
            {
                return DalsavikPublicOrigin.NormalizeControlPlaneBase(
                           configuredBase,
                           config["Authentication:PublicBaseUrl"] ?? configuredBase)
                       ?? configuredBase!;
            }

            return DalsavikPublicOrigin.NormalizeControlPlaneBase(
                       configuredBase,
                       config["Authentication:PublicBaseUrl"] ?? configuredBase)
                   ?? configuredBase!;
        }

        private static bool IsPublicHttpsUrl(string? url)
        {
            if (string.IsNullOrWhiteSpace(url)
                || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return false;
            }

            if (!string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return !IsLoopbackHost(uri.Host) && !IsPrivateNetworkHost(uri.Host);
        }

        private static bool IsLoopback(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return false;
            }

            return IsLoopbackHost(uri.Host);
        }

        private static bool IsLoopbackHost(string host)
        {
            var normalized = host.ToLowerInvariant();
            // Only these literal spellings match; other 127.x addresses are caught by
            // IPAddress.IsLoopback below.
            return normalized == "localhost" || normalized == "127.0.0.1" || normalized == "::1";
        }

        private static bool IsPrivateNetworkHost(string host)
        {
            var normalized = host.ToLowerInvariant();
            if (IsLoopbackHost(normalized))
            {
                return true;
            }

            // Host names other than localhost count as public, without any DNS lookup.
            if (!IPAddress.TryParse(normalized, out var ip))
            {
                return false;
            }

            if (IPAddress.IsLoopback(ip))
            {
                return true;
            }

            // Non-loopback IPv6 addresses are never treated as private.
            if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            {
                return false;
            }

            var b = ip.GetAddressBytes();
            if (b[0] == 10)
            {
                return true;
            }

            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
            {
                return true;
            }

            if (b[0] == 192 && b[1] == 168)
            {
                return true;
            }

            return false;
        }
    }
}
