/*
 * Picks a profile id for a Matter device from its discovery metadata and name. It checks sources
 * in a fixed order and returns at the first hit: the border-router flag, then the listed device
 * types, then a commissioning service type, then keywords in the friendly name. matter_device is
 * the last resort. Device types are parsed from a comma-separated metadata value written in
 * decimal or hex.
 */
using System.Globalization;
using Dalsavik.Core.Discovery;

namespace Dalsavik.Api.Engine.Discovery;

/// <summary>
/// Maps commissionable Matter device-type metadata (mDNS TXT keys) to Dalsavik profile ids.
/// Device type ids are 16-bit values read from the DT TXT record.
/// </summary>
internal static class MatterProfileMapping
{
    /// <summary>Subset of Matter device types relevant to automation and dashboards.</summary>
    private static readonly Dictionary<ushort, string> DeviceTypeProfiles = new()
    {
        [0x0100] = "smart_bulb",
        [0x0101] = "smart_bulb",
        [0x010C] = "smart_bulb",
        [0x010D] = "smart_bulb",

        [0x0103] = "smart_plug",
        [0x010A] = "smart_plug",
        [0x010B] = "smart_plug",

        [0x0302] = "motion_sensor",
        [0x0307] = "temperature_sensor",
        [0x0308] = "humidity_sensor",
        [0x0309] = "environmental_sensor",
        [0x030D] = "environmental_sensor",
        [0x0301] = "motion_sensor",
        [0x030F] = "smart_meter",
        [0x0510] = "smart_meter",

        [0x002B] = "matter_border_router",
        [0x002F] = "matter_border_router",
    };

    public static string ResolveProfileId(DiscoveredDevice device)
    {
        if (IsTruthy(device, "isThreadBorderRouter"))
            return "matter_border_router";

        // Device types are tried in the order listed, so the first one found in the table wins,
        // and unknown types are skipped.
        foreach (var deviceType in ParseDeviceTypes(device))
        {
            if (DeviceTypeProfiles.TryGetValue(deviceType, out var profileId))
                return profileId;
        }

        // A missing serviceType becomes an empty string, so the Contains check cannot throw.
        var serviceType = GetMeta(device, "serviceType") ?? string.Empty;
        if (serviceType.Contains("_matterc", StringComparison.OrdinalIgnoreCase))
            return "matter_commissionable";

        var name = device.FriendlyName ?? string.Empty;
        // Keyword order matters: "Motion Light" becomes smart_bulb and "Thermostat Switch" becomes
        // smart_plug, because those groups are checked earlier. Matches are case-insensitive
        // substrings, so "Lightstrip" also hits.
        if (ContainsAny(name, "bulb", "lamp", "light"))
            return "smart_bulb";
        if (ContainsAny(name, "plug", "socket", "outlet", "switch", "relay"))
            return "smart_plug";
        if (ContainsAny(name, "motion", "occupancy", "pir", "contact", "door"))
            return "motion_sensor";
        if (ContainsAny(name, "temp", "therm"))
            return "temperature_sensor";
        if (ContainsAny(name, "humi"))
            return "humidity_sensor";
        if (ContainsAny(name, "energy", "meter", "power", "watt"))
            return "smart_meter";
        if (ContainsAny(name, "sensor", "air", "pressure"))
            return "environmental_sensor";
        if (ContainsAny(name, "border", "router", "otbr", "thread"))
            return "matter_border_router";

        return "matter_device";
    }

    private static IEnumerable<ushort> ParseDeviceTypes(DiscoveredDevice device)
    {
        // matterDeviceTypes takes precedence, and txt:DT is read only when that key is absent.
        var raw = GetMeta(device, "matterDeviceTypes")
                  ?? GetMeta(device, "txt:DT");

        if (string.IsNullOrWhiteSpace(raw))
            yield break;

        foreach (var part in raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Decimal is tried first, so "100" is read as 100, not 0x100. Only parts that fail as
            // decimal, such as "0x010C" or "010C", are tried as hex.
            if (ushort.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                yield return value;
            else
            {
                var hex = part.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? part[2..] : part;
                // Parts that fail both parses, including values above 65535, are dropped silently.
                if (ushort.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hexValue))
                    yield return hexValue;
            }
        }
    }

    private static string? GetMeta(DiscoveredDevice device, string key)
        => device.Metadata.TryGetValue(key, out var v) ? v : null;

    private static bool IsTruthy(DiscoveredDevice device, string key)
        => bool.TryParse(GetMeta(device, key), out var b) && b;

    private static bool ContainsAny(string haystack, params string[] needles)
    {
        foreach (var needle in needles)
        {
            if (haystack.Contains(needle, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }
}
