/*
 * Thread network constants: DNS-SD service type names, single-byte MeshCoP TLV type codes, and TXT
 * keys for border-agent announcements. The service type strings have the same text as
 * MatterProtocolDefaults.ThreadServiceQueries, but they are separate constants, so changing one
 * does not change the other.
 */
namespace MatterBridge.Core.Common;

public static class ThreadDnsSdServiceTypes
{
    public const string MeshCoP = "_meshcop._udp.local";

    public const string OpenThread = "_openthread._udp.local";
}

public static class ThreadMeshCopTlvTypes
{
    public const byte Channel = 0x00;
    public const byte PanId = 0x01;
    public const byte ExtendedPanId = 0x02;
    public const byte NetworkName = 0x03;
    public const byte Pskc = 0x04;
    public const byte NetworkKey = 0x05;
    public const byte MeshLocalPrefix = 0x07;
    public const byte SecurityPolicy = 0x0C;
    public const byte ActiveTimestamp = 0x0E;
    /// <summary>
    /// The TLV codes are not contiguous, and 0x35 is declared before 0x33, so they cannot be
    /// treated as an ordered range.
    /// </summary>
    public const byte ChannelMask = 0x35;
    public const byte PendingTimestamp = 0x33;
}

public static class ThreadMeshCopTxtKeys
{
    public const string Version = "vn";
    public const string NetworkName = "nn";
    public const string ExtendedPanId = "xp";
    public const string SteeringData = "sd";
    public const string BorderAgentPort = "sb";
    public const string State = "st";
}
