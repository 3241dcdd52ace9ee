// Stand-in for a Siemens S7 PLC (S7-300/400/1200/1500), used by the S7 connector (031) tests.
// Listens for ISO-on-TCP (RFC 1006) on 127.0.0.1, accepts the COTP connection request, answers
// S7 setup communication, and serves Read Var / Write Var jobs from in-memory data blocks and the
// flag (M), input (I) and output (Q) areas.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace Dalsavik.Stubs.S7Plc;

public sealed class S7PlcServer : IDisposable
{
    private const byte Success = 0xFF, OutOfRange = 0x05, NoObject = 0x0A;
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _cts = new();
    private readonly object _gate = new();

    /// <summary>Data blocks by number; only those added exist on the PLC.</summary>
    public Dictionary<int, byte[]> DataBlocks { get; } = new();
    public byte[] Flags { get; } = new byte[256];
    /// <summary>
    /// Every area is a fixed 256 bytes here, and written inputs stay put; a real PLC sizes areas by
    /// model and refreshes inputs from hardware each scan.
    /// </summary>
    public byte[] Inputs { get; } = new byte[256];
    public byte[] Outputs { get; } = new byte[256];
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>Starts listening on 127.0.0.1; the S7 default port is 102.</summary>
    public S7PlcServer(int port = 102)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = AcceptLoopAsync();
    }

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_cts.Token); }
            catch (Exception) { return; }
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                var head = new byte[4];
                await stream.ReadExactlyAsync(head, _cts.Token);
                var frame = new byte[BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(2)) - 4];
                await stream.ReadExactlyAsync(frame, _cts.Token);
                var answer = frame[1] switch
                {
                    0xE0 => ConnectConfirm(frame),
                    0xF0 => Handle(frame),
                    _ => null,
                };
                if (answer is null) return;
                var len = answer.Length + 4;
                await stream.WriteAsync(new byte[] { 0x03, 0x00, (byte)(len >> 8), (byte)len }.Concat(answer).ToArray(), _cts.Token);
            }
        }
        catch (Exception) { /* client gone or server stopped */ }
    }

    /// <summary>COTP CR → CC, echoing the TSAP and TPDU-size parameters.</summary>
    private static byte[] ConnectConfirm(byte[] cr)
    {
        byte[] cc = [0xD0, cr[4], cr[5], 0x00, 0x01, 0x00, .. cr.AsSpan(7, cr[0] - 6)];
        return [(byte)cc.Length, .. cc];
    }

    /// <summary>Answers one S7 job carried in a COTP DT frame.</summary>
    private byte[]? Handle(byte[] frame)
    {
        var s7 = frame.AsSpan(3);
        if (s7[0] != 0x32 || s7[1] != 0x01) return null;
        var pLen = BinaryPrimitives.ReadUInt16BigEndian(s7[6..]);
        var dLen = BinaryPrimitives.ReadUInt16BigEndian(s7[8..]);
        var param = s7.Slice(10, pLen).ToArray();
        var data = s7.Slice(10 + pLen, dLen).ToArray();
        byte[] outParam, outData;
        switch (param[0])
        {
            case 0xF0: // setup communication: grant at most 480 bytes
                // Grants the requested PDU size up to 480 for every CPU; a real CPU grants its own
                // model's limit, such as 240 on an S7-300.
                var pdu = Math.Min((int)BinaryPrimitives.ReadUInt16BigEndian(param.AsSpan(6)), 480);
                outParam = [0xF0, 0x00, param[2], param[3], param[4], param[5], (byte)(pdu >> 8), (byte)pdu];
                outData = [];
                break;
            case 0x04:
                outParam = [0x04, param[1]];
                outData = ReadItems(param);
                break;
            case 0x05:
                outParam = [0x05, param[1]];
                outData = WriteItems(param, data);
                break;
            default:
                return null;
        }
        byte[] header =
        [
            0x32, 0x03, 0x00, 0x00, s7[4], s7[5],
            (byte)(outParam.Length >> 8), (byte)outParam.Length, (byte)(outData.Length >> 8), (byte)outData.Length, 0x00, 0x00,
        ];
        return [0x02, 0xF0, 0x80, .. header, .. outParam, .. outData];
    }

    private byte[] ReadItems(byte[] param)
    {
        var result = new List<byte>();
        // The answer is never checked against the negotiated PDU size, which a real PLC enforces.
        for (var i = 0; i < param[1]; i++)
        {
            var (area, offset, bitMode, count) = Locate(param, i);
            lock (_gate)
            {
                if (area is null) { result.AddRange([NoObject, 0x00, 0x00, 0x00]); }
                else if (offset / 8 + (bitMode ? 1 : count) > area.Length) { result.AddRange([OutOfRange, 0x00, 0x00, 0x00]); }
                else if (bitMode)
                {
                    var bit = (byte)((area[offset / 8] >> (offset % 8)) & 1);
                    result.AddRange([Success, 0x03, 0x00, 0x01, bit]);
                }
                else
                {
                    var bits = count * 8;
                    result.AddRange([Success, 0x04, (byte)(bits >> 8), (byte)bits]);
                    result.AddRange(area.AsSpan(offset / 8, count).ToArray());
                }
            }
            if (result.Count % 2 == 1 && i < param[1] - 1) result.Add(0x00);
        }
        return result.ToArray();
    }

    private byte[] WriteItems(byte[] param, byte[] data)
    {
        var codes = new byte[param[1]];
        var pos = 0;
        for (var i = 0; i < param[1]; i++)
        {
            var (area, offset, bitMode, _) = Locate(param, i);
            var bits = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(pos + 2));
            var byteCount = data[pos + 1] == 0x03 ? 1 : bits / 8;
            var value = data.AsSpan(pos + 4, byteCount);
            lock (_gate)
            {
                if (area is null) codes[i] = NoObject;
                else if (offset / 8 + byteCount > area.Length) codes[i] = OutOfRange;
                else
                {
                    if (bitMode)
                        area[offset / 8] = (byte)(value[0] != 0 ? area[offset / 8] | (1 << (offset % 8)) : area[offset / 8] & ~(1 << (offset % 8)));
                    else
                        value.CopyTo(area.AsSpan(offset / 8));
                    codes[i] = Success;
                }
            }
            pos += 4 + byteCount + (byteCount % 2 == 1 ? 1 : 0);
        }
        return codes;
    }

    /// <summary>Decodes item i of a Read/Write Var parameter block (12-byte any-pointer items after the 2-byte head).</summary>
    private (byte[]? Area, int BitOffset, bool BitMode, int Count) Locate(byte[] param, int i)
    {
        var item = param.AsSpan(2 + i * 12, 12);
        var bitMode = item[3] == 0x01;
        var count = BinaryPrimitives.ReadUInt16BigEndian(item[4..]);
        var db = BinaryPrimitives.ReadUInt16BigEndian(item[6..]);
        var offset = (item[9] << 16) | (item[10] << 8) | item[11];
        var area = item[8] switch
        {
            0x84 => DataBlocks.GetValueOrDefault(db),
            0x83 => Flags,
            0x81 => Inputs,
            0x82 => Outputs,
            _ => null,
        };
        return (area, offset, bitMode, count);
    }

    public void Dispose()
    {
        _cts.Cancel();
        _listener.Stop();
    }
}
