// Stand-in for an mDNS/DNS-SD responder (avahi, Bonjour) for the mDNS connector (049).
// Listens on 224.0.0.251:5353 (run it inside a network namespace), answers PTR queries for the
// service types it publishes and ANY queries for its instance names with SRV, TXT and A records.
// Queries from a port other than 5353 get a legacy-unicast reply to the sender (RFC 6762 6.7).
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Dalsavik.Stubs.MdnsResponder;

public sealed record MdnsService(string Instance, string ServiceType, IPAddress Address, int Port, IReadOnlyDictionary<string, string> Txt);

public sealed class MdnsResponder : IDisposable
{
    private static readonly IPAddress Group = IPAddress.Parse("224.0.0.251");
    private readonly UdpClient _udp;
    private readonly List<MdnsService> _services = new();
    private readonly CancellationTokenSource _stop = new();

    /// <summary>Binds the socket in the calling thread's network namespace and starts answering.</summary>
    public MdnsResponder(params MdnsService[] services)
    {
        _services.AddRange(services);
        _udp = new UdpClient();
        _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _udp.Client.Bind(new IPEndPoint(IPAddress.Any, 5353));
        _udp.JoinMulticastGroup(Group, IPAddress.Loopback);
        _ = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try { r = await _udp.ReceiveAsync(_stop.Token); } catch { return; }
            var reply = Answer(r.Buffer);
            if (reply is null) continue;
            var to = r.RemoteEndPoint.Port == 5353 ? new IPEndPoint(Group, 5353) : r.RemoteEndPoint;
            try { await _udp.SendAsync(reply, reply.Length, to); } catch (SocketException) { }
        }
    }

    private byte[]? Answer(byte[] q)
    {
        if (q.Length < 12 || (q[2] & 0x80) != 0 || ((q[4] << 8) | q[5]) < 1) return null;
        var pos = 12;
        var labels = new List<string>();
        while (pos < q.Length && q[pos] != 0) { labels.Add(Encoding.UTF8.GetString(q, pos + 1, q[pos])); pos += q[pos] + 1; }
        var name = string.Join('.', labels);
        var qtype = (q[pos + 1] << 8) | q[pos + 2];
        var question = q[12..(pos + 5)];

        var records = new List<byte[]>();
        foreach (var s in _services)
        {
            var full = $"{s.Instance}.{s.ServiceType}.local";
            if (qtype is 12 or 255 && Eq(name, $"{s.ServiceType}.local"))
            {
                records.Add(Record(name, 12, Name(full)));
                AddInstance(records, s, full);
            }
            else if (Eq(name, full)) AddInstance(records, s, full);
        }
        if (records.Count == 0) return null;

        using var ms = new MemoryStream();
        // The question is echoed with count 1 even in multicast replies, which in mDNS carry no
        // question. Every record has TTL 120, above the 10 seconds mDNS allows in legacy-unicast
        // replies.
        ms.Write([q[0], q[1], 0x84, 0x00, 0, 1, (byte)(records.Count >> 8), (byte)records.Count, 0, 0, 0, 0]);
        ms.Write(question);
        foreach (var rec in records) ms.Write(rec);
        return ms.ToArray();
    }

    private static void AddInstance(List<byte[]> records, MdnsService s, string full)
    {
        var host = $"{s.Instance.Replace(' ', '-')}.local";
        records.Add(Record(full, 33, [0, 0, 0, 0, (byte)(s.Port >> 8), (byte)s.Port, .. Name(host)]));
        records.Add(Record(full, 16, s.Txt.SelectMany(kv => { var b = Encoding.UTF8.GetBytes($"{kv.Key}={kv.Value}"); return new[] { (byte)b.Length }.Concat(b); }).ToArray()));
        records.Add(Record(host, 1, s.Address.GetAddressBytes()));
    }

    private static bool Eq(string a, string b) => string.Equals(a.TrimEnd('.'), b, StringComparison.OrdinalIgnoreCase);

    private static byte[] Name(string name) =>
        name.Split('.', StringSplitOptions.RemoveEmptyEntries)
            .SelectMany(l => { var b = Encoding.UTF8.GetBytes(l); return new[] { (byte)b.Length }.Concat(b); })
            .Append((byte)0).ToArray();

    private static byte[] Record(string owner, int type, byte[] rdata) =>
        [.. Name(owner), (byte)(type >> 8), (byte)type, 0, 1, 0, 0, 0, 120, (byte)(rdata.Length >> 8), (byte)rdata.Length, .. rdata];

    public void Dispose() { _stop.Cancel(); _udp.Dispose(); }
}
