/*
 * Re-exposes the ports, multicast addresses and service query lists from MatterProtocolDefaults
 * under other names. The arrays are assigned by reference, so both classes share the same array
 * instances, and an element written through either is seen through both.
 */
namespace MatterBridge.Core.Common;

public static class MatterConstants
{
    public const int DefaultUdpPort = MatterProtocolDefaults.MatterUdpPort;

    public const int MdnsPort = MatterProtocolDefaults.MdnsPort;

    public const string MdnsIpv6MulticastAddress = MatterProtocolDefaults.MdnsIpv6Multicast;

    public const string MdnsIpv4MulticastAddress = MatterProtocolDefaults.MdnsIpv4Multicast;

    public static readonly string[] MatterServiceQueries = MatterProtocolDefaults.MatterServiceQueries;

    public static readonly string[] DefaultThreadServiceQueries = MatterProtocolDefaults.ThreadServiceQueries;
}
