/*
 * Holds default ports, mDNS multicast addresses and DNS-SD query names, and reads typed values
 * from a security context's metadata dictionary. Every getter goes through TryGet, which succeeds
 * only when the key exists and the stored object is of the requested type; otherwise the getter
 * falls back to a default. Merge returns a new dictionary and does not write into the context.
 */
using System.Collections.Generic;

using MatterBridge.Core.Models;

namespace MatterBridge.Core.Common;

public static class MatterProtocolDefaults
{
    public const int MatterUdpPort = 5540;

    public const int MdnsPort = 5353;

    public const string MdnsIpv6Multicast = "FF02::FB";

    public const string MdnsIpv4Multicast = "224.0.0.251";

    public const int OtBorderRouterRestPort = 8081;

    public static readonly string[] MatterServiceQueries =
    [
        "_matterc._udp.local",
        "_matter._tcp.local",
        "_matterd._udp.local",
    ];

    public static readonly string[] ThreadServiceQueries =
    [
        "_meshcop._udp.local",
        "_openthread._udp.local",
    ];
}

public static class SecurityContextMetadata
{
    /// <summary>
    /// Returns the fallback when the key is absent or holds another type.
    /// </summary>
    public static uint GetPasscode(MatterSecurityContext context, uint defaultValue = 20202021)
    {
        return TryGet<uint>(context, SecurityContextKeys.Passcode, out var passcode) ? passcode : defaultValue;
    }

    public static ulong GetW0(MatterSecurityContext context)
    {
        return TryGet<ulong>(context, SecurityContextKeys.Spake2W0, out var w0) ? w0 : 0UL;
    }

    public static System.Byte[] GetByteArray(MatterSecurityContext context, string key)
    {
        return TryGet<System.Byte[]>(context, key, out var value) ? value : System.Array.Empty<byte>();
    }

    public static Dictionary<string, object> Merge(MatterSecurityContext context, params (string Key, object Value)[] entries)
    {
        // A null Metadata starts an empty dictionary. Otherwise the entries are copied, so the
        // context's own dictionary is unchanged until the caller assigns the result back.
        var metadata = context.Metadata is null ? new Dictionary<string, object>() : new Dictionary<string, object>(context.Metadata);
        foreach (var (key, value) in entries)
        {
            // The indexer overwrites, so with a duplicate key the last entry in the list wins.
            metadata[key] = value;
        }

        return metadata;
    }

    private static bool TryGet<T>(MatterSecurityContext context, string key, out T value)
    {
        value = default!;
        // No conversion is done: a boxed int stored under the passcode key fails the uint test, so
        // GetPasscode returns its default.
        if (context.Metadata?.TryGetValue(key, out var stored) != true || stored is not T typed)
        {
            return false;
        }

        value = typed;
        return true;
    }
}
