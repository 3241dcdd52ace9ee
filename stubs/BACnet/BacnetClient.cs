// Stands in for the BACnet NuGet package (System.IO.BACnet, not served here): only the members
// the BACnet discovery probe (093) calls. Does real BACnet/IP Who-Is / I-Am over UDP
// (BVLC + NPDU + unconfirmed APDU).
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace System.IO.BACnet;

/// <summary>
/// Only None and IP; the library's enum also has other link types such as MSTP.
/// </summary>
public enum BacnetAddressTypes
{
    None,
    IP,
}

public enum BacnetSegmentations : byte
{
    SEGMENTATION_BOTH = 0,
    SEGMENTATION_TRANSMIT = 1,
    SEGMENTATION_RECEIVE = 2,
    SEGMENTATION_NONE = 3,
}

public sealed class BacnetAddress
{
    public BacnetAddress(BacnetAddressTypes type, string address)
    {
        Type = type;
        Address = address;
    }

    public BacnetAddressTypes Type { get; }
    public string Address { get; }

    /// <summary>"ip:port".</summary>
    public override string ToString() => Address;
}

/// <summary>BACnet/IP over UDP on one port, with broadcast on.</summary>
public sealed class BacnetIpUdpProtocolTransport : IDisposable
{
    public BacnetIpUdpProtocolTransport(int port, bool useExclusivePort = false)
    {
        Port = port;
        ExclusivePort = useExclusivePort;
    }

    public int Port { get; }
    public bool ExclusivePort { get; }
    internal UdpClient? Udp { get; private set; }

    internal void Start()
    {
        Udp = new UdpClient();
        Udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, !ExclusivePort);
        Udp.EnableBroadcast = true;
        Udp.Client.Bind(new IPEndPoint(IPAddress.Any, Port));
    }

    public void Dispose() => Udp?.Dispose();
}

public sealed partial class BacnetClient : IDisposable
{
    public delegate void IamHandler(BacnetClient sender, BacnetAddress adr, uint deviceId, uint maxAPDU, BacnetSegmentations segmentation, ushort vendorId);

    private readonly BacnetIpUdpProtocolTransport _transport;
    private readonly CancellationTokenSource _stop = new();

    public BacnetClient(BacnetIpUdpProtocolTransport transport, int timeout = 1000, int retries = 3)
    {
        _transport = transport;
        Timeout = timeout;
        Retries = retries;
    }

    public int Timeout { get; }
    public int Retries { get; }

    public event IamHandler? OnIam;

    public void Start()
    {
        _transport.Start();
        _ = Task.Run(ReceiveLoopAsync);
    }

    /// <summary>Global Who-Is, sent to the IPv4 broadcast address on the transport's port.</summary>
    public void WhoIs(int lowLimit = -1, int highLimit = -1)
    {
        // lowLimit and highLimit are ignored, so the Who-Is is always global; the library encodes
        // the range when limits are given.
        byte[] npduApdu = [0x01, 0x20, 0xFF, 0xFF, 0x00, 0xFF, 0x10, 0x08];
        byte[] frame = [0x81, 0x0B, 0x00, (byte)(4 + npduApdu.Length), .. npduApdu];
        _transport.Udp!.Send(frame, frame.Length, new IPEndPoint(IPAddress.Broadcast, _transport.Port));
    }

    private async Task ReceiveLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try { r = await _transport.Udp!.ReceiveAsync(_stop.Token); }
            catch { return; }
            if (TryCompleteRequest(r.Buffer)) continue;
            if (TryParseIam(r.Buffer, out var deviceId, out var maxApdu, out var segmentation, out var vendorId))
                OnIam?.Invoke(this, new BacnetAddress(BacnetAddressTypes.IP, $"{r.RemoteEndPoint.Address}:{r.RemoteEndPoint.Port}"), deviceId, maxApdu, segmentation, vendorId);
        }
    }

    private static bool TryParseIam(byte[] b, out uint deviceId, out uint maxApdu, out BacnetSegmentations segmentation, out ushort vendorId)
    {
        deviceId = maxApdu = vendorId = 0;
        segmentation = BacnetSegmentations.SEGMENTATION_NONE;
        if (b.Length < 6 || b[0] != 0x81 || b[4] != 0x01)
            return false;
        int p = 6;
        byte control = b[5];
        if ((control & 0x20) != 0) { p += 2; p += 1 + b[p]; }   // DNET, DLEN, DADR
        if ((control & 0x08) != 0) { p += 2; p += 1 + b[p]; }   // SNET, SLEN, SADR
        if ((control & 0x20) != 0) p += 1;                       // hop count
        if (p + 2 > b.Length || b[p] != 0x10 || b[p + 1] != 0x00)
            return false;
        p += 2;
        if (p + 5 > b.Length || b[p] != 0xC4)
            return false;
        deviceId = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(p + 1)) & 0x3FFFFF;
        p += 5;
        maxApdu = ReadUnsigned(b, ref p);
        if (p + 2 <= b.Length && (b[p] & 0xF8) == 0x90) { segmentation = (BacnetSegmentations)b[p + 1]; p += 2; }
        vendorId = (ushort)ReadUnsigned(b, ref p);
        return true;
    }

    /// <summary>Application-tagged unsigned (tag 2, length 1..4).</summary>
    private static uint ReadUnsigned(byte[] b, ref int p)
    {
        if (p >= b.Length || (b[p] & 0xF0) != 0x20) return 0;
        int len = b[p] & 0x07;
        uint v = 0;
        for (int i = 1; i <= len && p + i < b.Length; i++) v = (v << 8) | b[p + i];
        p += 1 + len;
        return v;
    }

    public void Dispose()
    {
        _stop.Cancel();
        _transport.Dispose();
    }
}
