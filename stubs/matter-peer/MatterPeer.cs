// Stand-in for a commissionable Matter device for the Matter connector (045), the matter
// discovery probe and heartbeat (093). An mDNS responder (multicast group 224.0.0.251 on a
// port of the caller's choice, default interface) answers PTR queries for _matterc._udp.local
// with SRV/TXT/A records for 127.0.0.1, and A queries for its host name; a UDP peer on
// 127.0.0.1 records every datagram it receives and can send datagrams of its own.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Dalsavik.Stubs.MatterPeer;

public sealed class MatterPeer : IDisposable
{
    private const string ServiceType = "_matterc._udp.local";
    private static readonly IPAddress Group = IPAddress.Parse("224.0.0.251");
    private readonly UdpClient _mdns;
    private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly CancellationTokenSource _stop = new();
    private readonly IReadOnlyDictionary<string, string> _txt;
    private readonly int _mdnsPort;

    public MatterPeer(string instance, int mdnsPort, IReadOnlyDictionary<string, string> txt)
    {
        Instance = instance;
        _mdnsPort = mdnsPort;
        _txt = txt;
        _mdns = new UdpClient();
        _mdns.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _mdns.Client.Bind(new IPEndPoint(IPAddress.Any, mdnsPort));
        _mdns.JoinMulticastGroup(Group);
        _mdns.MulticastLoopback = true;
        _ = Task.Run(MdnsLoopAsync);
        _ = Task.Run(UdpLoopAsync);
    }

    public string Instance { get; }
    public string HostName => $"{Instance}.local";
    public int UdpPort => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
    public List<byte[]> Received { get; } = new();

    /// <summary>Sends a datagram from the peer's UDP port to 127.0.0.1:<paramref name="port"/>.</summary>
    public Task SendAsync(int port, byte[] datagram) => _udp.SendAsync(datagram, new IPEndPoint(IPAddress.Loopback, port)).AsTask();

    private async Task UdpLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                var r = await _udp.ReceiveAsync(_stop.Token);
                lock (Received) Received.Add(r.Buffer);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException) { return; }
            catch (SocketException) { }
        }
    }

    private async Task MdnsLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try { r = await _mdns.ReceiveAsync(_stop.Token); }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException) { return; }
            catch (SocketException) { continue; }
            var reply = Answer(r.Buffer);
            if (reply is null) continue;
            try { await _mdns.SendAsync(reply, new IPEndPoint(Group, _mdnsPort)); } catch (SocketException) { }
        }
    }

    /// <summary>A reply for the first question, or null (responses and unknown names are ignored).</summary>
    private byte[]? Answer(byte[] q)
    {
        // Only the first question is read and the unicast-response bit is ignored, so every answer
        // goes to the multicast group.
        if (q.Length < 12 || (q[2] & 0x80) != 0 || ((q[4] << 8) | q[5]) < 1) return null;
        int pos = 12;
        var labels = new List<string>();
        // Reading stops at a compression pointer, so a compressed question name never matches.
        while (pos < q.Length && q[pos] != 0 && q[pos] < 64) { labels.Add(Encoding.UTF8.GetString(q, pos + 1, q[pos])); pos += q[pos] + 1; }
        if (pos + 4 >= q.Length) return null;
        var name = string.Join('.', labels);
        int qtype = (q[pos + 1] << 8) | q[pos + 2];
        var full = $"{Instance}.{ServiceType}";

        var records = new List<byte[]>();
        if (qtype is 12 or 255 && Same(name, ServiceType))
        {
            records.Add(Record(ServiceType, 12, Name(full)));
            records.Add(Record(full, 33, [0, 0, 0, 0, (byte)(UdpPort >> 8), (byte)UdpPort, .. Name(HostName)]));
            records.Add(Record(full, 16, _txt.SelectMany(kv => { var b = Encoding.UTF8.GetBytes($"{kv.Key}={kv.Value}"); return new[] { (byte)b.Length }.Concat(b); }).ToArray()));
            records.Add(Record(HostName, 1, IPAddress.Loopback.GetAddressBytes()));
        }
        else if (qtype is 1 or 255 && Same(name, HostName))
        {
            records.Add(Record(HostName, 1, IPAddress.Loopback.GetAddressBytes()));
        }

        if (records.Count == 0) return null;
        using var ms = new MemoryStream();
        ms.Write([0, 0, 0x84, 0x00, 0, 0, (byte)(records.Count >> 8), (byte)records.Count, 0, 0, 0, 0]);
        foreach (var rec in records) ms.Write(rec);
        return ms.ToArray();
    }

    private static bool Same(string a, string b) => string.Equals(a.TrimEnd('.'), b, StringComparison.OrdinalIgnoreCase);

    private static byte[] Name(string name) =>
        name.Split('.', StringSplitOptions.RemoveEmptyEntries)
            .SelectMany(l => { var b = Encoding.UTF8.GetBytes(l); return new[] { (byte)b.Length }.Concat(b); })
            .Append((byte)0).ToArray();

    private static byte[] Record(string owner, int type, byte[] rdata) =>
        [.. Name(owner), (byte)(type >> 8), (byte)type, 0, 1, 0, 0, 0, 120, (byte)(rdata.Length >> 8), (byte)rdata.Length, .. rdata];

    public void Dispose()
    {
        _stop.Cancel();
        _mdns.Dispose();
        _udp.Dispose();
    }
}
