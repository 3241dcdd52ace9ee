// Stand-ins for LAN devices the discovery probes of 093 look for, each on 127.0.0.1 or a port of
// the caller's choice:
//   SsdpResponder - a UPnP device answering SSDP M-SEARCH with its LOCATION/SERVER/ST/USN;
//   BacnetDevice  - a BACnet/IP device answering Who-Is with a broadcast I-Am (device id, vendor id);
//   TuyaBeacon    - a Tuya device sending its plain (protocol 3.1) UDP discovery broadcast;
//   RawPrinter    - a raw-socket (port 9100 style) printer answering the PJL INFO ID request.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Dalsavik.Stubs.DiscoveryDevices;

public sealed class SsdpResponder : IDisposable
{
    private readonly UdpClient _udp;
    private readonly CancellationTokenSource _stop = new();

    public SsdpResponder(string server, string usn, string location, int port = 0)
    {
        _udp = new(new IPEndPoint(IPAddress.Loopback, port));
        _ = Task.Run(async () =>
        {
            while (!_stop.IsCancellationRequested)
            {
                UdpReceiveResult r;
                try { r = await _udp.ReceiveAsync(_stop.Token); } catch { return; }
                var text = Encoding.ASCII.GetString(r.Buffer);
                if (!text.StartsWith("M-SEARCH", StringComparison.OrdinalIgnoreCase)) continue;
                var st = text.Split("\r\n").FirstOrDefault(l => l.StartsWith("ST:", StringComparison.OrdinalIgnoreCase))?[3..].Trim() ?? "ssdp:all";
                var reply = Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nLOCATION: {location}\r\nSERVER: {server}\r\nST: {(st == "ssdp:all" ? "upnp:rootdevice" : st)}\r\nUSN: {usn}\r\n\r\n");
                await _udp.SendAsync(reply, r.RemoteEndPoint);
            }
        });
    }

    public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

    public void Dispose() { _stop.Cancel(); _udp.Dispose(); }
}

public sealed class BacnetDevice : IDisposable
{
    private readonly UdpClient _udp = new();
    private readonly CancellationTokenSource _stop = new();

    /// <summary>Shares <paramref name="port"/> (SO_REUSEADDR) with the client, as devices on one LAN do.</summary>
    public BacnetDevice(int port, uint deviceId, ushort vendorId)
    {
        _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _udp.EnableBroadcast = true;
        _udp.Client.Bind(new IPEndPoint(IPAddress.Any, port));
        _ = Task.Run(async () =>
        {
            while (!_stop.IsCancellationRequested)
            {
                UdpReceiveResult r;
                try { r = await _udp.ReceiveAsync(_stop.Token); } catch { return; }
                if (!IsWhoIs(r.Buffer)) continue;
                // I-Am: object id (device, instance), max APDU 1476, segmentation none (3), vendor id.
                var oid = new byte[4];
                BinaryPrimitives.WriteUInt32BigEndian(oid, (8u << 22) | (deviceId & 0x3FFFFF));
                byte[] apdu = [0x10, 0x00, 0xC4, .. oid, 0x22, 0x05, 0xC4, 0x91, 0x03, 0x22, (byte)(vendorId >> 8), (byte)vendorId];
                byte[] frame = [0x81, 0x0B, 0x00, (byte)(6 + apdu.Length), 0x01, 0x00, .. apdu];
                await _udp.SendAsync(frame, new IPEndPoint(IPAddress.Broadcast, port));
            }
        });
    }

    /// <summary>BVLC, NPDU (with or without routing fields), unconfirmed request 0x10 with service Who-Is (0x08).</summary>
    private static bool IsWhoIs(byte[] b)
    {
        if (b.Length < 8 || b[0] != 0x81 || b[4] != 0x01) return false;
        int p = 6;
        if ((b[5] & 0x20) != 0) { p += 2; p += 1 + b[p]; }
        if ((b[5] & 0x08) != 0) { p += 2; p += 1 + b[p]; }
        if ((b[5] & 0x20) != 0) p += 1;
        return p + 1 < b.Length && b[p] == 0x10 && b[p + 1] == 0x08;
    }

    public void Dispose() { _stop.Cancel(); _udp.Dispose(); }
}

public static class TuyaBeacon
{
    /// <summary>Sends one plain discovery frame (0x000055AA ... JSON ... CRC 0x0000AA55) to 127.0.0.1:<paramref name="port"/>.</summary>
    public static async Task SendAsync(int port, string gwId, string productKey, string version = "3.1")
    {
        var json = Encoding.UTF8.GetBytes($"{{\"ip\":\"127.0.0.1\",\"gwId\":\"{gwId}\",\"active\":2,\"ability\":0,\"mode\":0,\"encrypt\":false,\"productKey\":\"{productKey}\",\"version\":\"{version}\"}}");
        var frame = new byte[20 + json.Length + 8];
        BinaryPrimitives.WriteUInt32BigEndian(frame, 0x000055AA);
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(8), 0x13);
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(12), (uint)(json.Length + 12));
        json.CopyTo(frame, 20);
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(20 + json.Length), Crc32(frame.AsSpan(0, 20 + json.Length)));
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(24 + json.Length), 0x0000AA55);
        using var udp = new UdpClient();
        await udp.SendAsync(frame, new IPEndPoint(IPAddress.Loopback, port));
    }

    private static uint Crc32(ReadOnlySpan<byte> data)
    {
        uint crc = 0xFFFFFFFF;
        foreach (var b in data)
        {
            crc ^= b;
            for (int i = 0; i < 8; i++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
        }
        return ~crc;
    }
}

public sealed class RawPrinter : IDisposable
{
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();

    public RawPrinter(string model, int port = 0)
    {
        _listener = new(IPAddress.Loopback, port);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (!_stop.IsCancellationRequested)
            {
                TcpClient c;
                try { c = await _listener.AcceptTcpClientAsync(_stop.Token); } catch { return; }
                _ = Task.Run(async () =>
                {
                    using (c)
                    {
                        var buf = new byte[256];
                        var n = await c.GetStream().ReadAsync(buf);
                        if (Encoding.ASCII.GetString(buf, 0, n).Contains("@PJL INFO ID", StringComparison.Ordinal))
                            await c.GetStream().WriteAsync(Encoding.ASCII.GetBytes($"@PJL INFO ID\r\n\"{model}\"\r\n\f"));
                    }
                });
            }
        });
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Dispose() { _stop.Cancel(); _listener.Stop(); }
}
