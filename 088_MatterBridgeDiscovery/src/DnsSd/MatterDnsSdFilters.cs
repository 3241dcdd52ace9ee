/*
 * Classifies DNS-SD instance names. Blank names, names starting with '_' and names containing
 * "._sub._" count as browse or meta names. An endpoint is any other name ending in
 * "._matterc._udp.local", "._matter._tcp.local" or "._matterd._udp.local". Merging uses this to
 * drop browse and sub-type rows.
 */
using System;

namespace MatterBridge.Discovery.DnsSd;

/// <summary>
/// Identifies DNS-SD service names that represent concrete Matter endpoints vs meta/browsing names.
/// </summary>
internal static class MatterDnsSdFilters
{
    public static bool IsBrowsableMetaInstance(string? instanceName)
    {
        if (string.IsNullOrWhiteSpace(instanceName))
        {
            return true;
        }

        if (instanceName.StartsWith('_'))
        {
            return true;
        }

        return instanceName.Contains("._sub._", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsMatterEndpointInstance(string? instanceName)
    {
        if (IsBrowsableMetaInstance(instanceName))
        {
            return false;
        }

        return instanceName!.EndsWith("._matterc._udp.local", StringComparison.OrdinalIgnoreCase)
            || instanceName.EndsWith("._matter._tcp.local", StringComparison.OrdinalIgnoreCase)
            || instanceName.EndsWith("._matterd._udp.local", StringComparison.OrdinalIgnoreCase);
    }
}
