/*
 * Shared host-list helpers for the network probes: turning a subnet string into addresses to try,
 * and choosing a subnet from a probe-specific option with the HTTP subnet as fallback.
 */
using Dalsavik.Core.Discovery;

namespace Dalsavik.Connector.Discovery;

internal static class DiscoverySubnetHelper
{
    internal static IEnumerable<string> ExpandHosts(string subnet)
    {
        if (string.IsNullOrWhiteSpace(subnet))
            return Array.Empty<string>();

        subnet = subnet.Trim();
        if (subnet.EndsWith("/24", StringComparison.Ordinal))
        {
            var prefix = subnet[..subnet.LastIndexOf('.')];
            return Enumerable.Range(1, 254).Select(i => $"{prefix}.{i}");
        }

        return new[] { subnet.Replace("/32", "", StringComparison.Ordinal) };
    }

    /// <summary>
    /// An option that is present but blank comes back as an empty string rather than the fallback,
    /// since ?? only skips null.
    /// </summary>
    internal static string? ResolveSubnet(DiscoveryOptions options, string extraOptionKey) =>
        options.ExtraOptions.GetValueOrDefault(extraOptionKey)?.Trim()
        ?? options.HttpSubnet?.Trim();
}
