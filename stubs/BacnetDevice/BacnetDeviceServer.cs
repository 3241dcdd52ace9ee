// Stand-in for a BACnet/IP device, used by the BACnet connector (086) on loopback.
// Listens on 127.0.0.1 (a port other than 47808, which the client holds) and answers confirmed
// ReadProperty (service 12) from its property store with a ComplexAck, and WriteProperty (15) by
// storing the written application-tagged values and answering SimpleAck. An unknown object or
// property gets an Error PDU (class object/property, code unknown-object/unknown-property).
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace Dalsavik.Stubs.BacnetDevice;

public sealed class BacnetDeviceServer : IDisposable
{
    private readonly UdpClient _udp;
    private readonly CancellationTokenSource _stop = new();
    public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
    /// <summary>Encoded application-tagged values by (object type, instance, property id).</summary>
    public ConcurrentDictionary<(uint Type, uint Instance, uint Property), byte[]> Properties { get; } = new();

    public BacnetDeviceServer(int port = 0)
    {
        _udp = new(new IPEndPoint(IPAddress.Loopback, port));
        _ = Task.Run(LoopAsync);
    }

    /// <summary>Sets a REAL (application tag 4) property, as a device's analog present value.</summary>
    public void SetReal(uint type, uint instance, uint property, float value)
    {
        var bits = BitConverter.GetBytes(BitConverter.SingleToInt32Bits(value));
        Array.Reverse(bits);
        Properties[(type, instance, property)] = [0x44, .. bits];
    }

    private async Task LoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try { r = await _udp.ReceiveAsync(_stop.Token); } catch { return; }
            var reply = Handle(r.Buffer);
            if (reply is not null) await _udp.SendAsync(reply, r.RemoteEndPoint);
        }
    }

    private byte[]? Handle(byte[] b)
    {
        // BVLC original-unicast, NPDU version 1 without routing, confirmed-request APDU.
        if (b.Length < 12 || b[0] != 0x81 || b[4] != 0x01 || (b[5] & 0x28) != 0 || (b[6] & 0xF0) != 0x00) return null;
        byte invokeId = b[8], service = b[9];
        int p = 10;
        if (b[p] != 0x0C) return Frame([0x60, invokeId, 0]);                  // reject: missing object id
        var oid = (uint)(b[p + 1] << 24 | b[p + 2] << 16 | b[p + 3] << 8 | b[p + 4]);
        p += 5;
        int plen = b[p] & 0x07;
        uint prop = 0;
        for (int i = 1; i <= plen; i++) prop = (prop << 8) | b[p + i];
        p += 1 + plen;
        var key = (oid >> 22, oid & 0x3FFFFF, prop);
        if (service == 12)
        {
            if (!Properties.TryGetValue(key, out var value))
                return Frame([0x50, invokeId, service, 0x91, (byte)(Properties.Keys.Any(k => k.Type == key.Item1 && k.Instance == key.Item2) ? 2 : 1), 0x91, (byte)(Properties.Keys.Any(k => k.Type == key.Item1 && k.Instance == key.Item2) ? 32 : 31)]);
            return Frame([0x30, invokeId, service, .. b[10..p], 0x3E, .. value, 0x3F]);
        }
        if (service == 15)
        {
            if (b[p] == 0x29) p += 2;
            if (b[p] != 0x3E) return Frame([0x60, invokeId, 0]);
            var end = Array.LastIndexOf(b, (byte)0x3F);
            Properties[key] = b[(p + 1)..end];
            return Frame([0x20, invokeId, service]);
        }
        return Frame([0x60, invokeId, 9]);                                    // reject: unrecognized service
    }

    private static byte[] Frame(byte[] apdu)
    {
        byte[] npdu = [0x01, 0x00, .. apdu];
        return [0x81, 0x0A, (byte)((npdu.Length + 4) >> 8), (byte)(npdu.Length + 4), .. npdu];
    }

    public void Dispose() { _stop.Cancel(); _udp.Dispose(); }
}
