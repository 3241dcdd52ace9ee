using System.Text;

namespace MatterBridge.Discovery.Mdns;

/// <summary>
/// Builds single-question mDNS query packets (id 0, class IN).
/// </summary>
public static class MdnsQueryBuilder
{
    /// <summary>PTR (12) browse query for a service type such as "_matterc._udp.local".</summary>
    public static byte[] BuildQuery(string serviceType) => BuildHostQuery(serviceType, 12);

    /// <summary>Query for <paramref name="host"/> with the given type (1 = A, 28 = AAAA).</summary>
    public static byte[] BuildHostQuery(string host, int qtype)
    {
        var packet = new List<byte>(64) { 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
        foreach (var label in host.Trim().TrimEnd('.').Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            var bytes = Encoding.UTF8.GetBytes(label);
            packet.Add((byte)Math.Min(bytes.Length, 63));
            packet.AddRange(bytes.Take(63));
        }

        packet.Add(0);
        packet.Add((byte)(qtype >> 8));
        packet.Add((byte)qtype);
        packet.Add(0);
        packet.Add(1);
        return packet.ToArray();
    }
}
