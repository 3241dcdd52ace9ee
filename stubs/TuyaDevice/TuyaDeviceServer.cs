// Stand-in for a Tuya LAN device speaking protocol 3.3, used by the Tuya connector (084).
// TCP on {ip}:6668 (the connector's fixed port), frames 000055AA seq cmd len [payload] crc32 0000AA55,
// payloads AES-128-ECB with the local key (an optional "3.3" + 12 zero header in front).
// Holds the DPS state: CONTROL (0x07) merges the sent dps and answers them, DP_QUERY (0x0A) answers
// all dps, HEARTBEAT (0x09) gets an empty reply. A payload that does not decrypt closes the connection.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Dalsavik.Stubs.TuyaDevice;

public sealed class TuyaDeviceServer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly byte[] _key;
    public string DeviceId { get; }
    public ConcurrentDictionary<string, JsonElement> Dps { get; } = new();

    public TuyaDeviceServer(string ip, string deviceId, string localKey)
    {
        DeviceId = deviceId;
        _key = Encoding.UTF8.GetBytes(localKey);
        _listener = new TcpListener(IPAddress.Parse(ip), 6668);
        _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _listener.Start();
        _ = Task.Run(AcceptAsync);
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient c;
            try { c = await _listener.AcceptTcpClientAsync(_stop.Token); } catch { return; }
            _ = Task.Run(() => ServeAsync(c));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var s = client.GetStream();
        var head = new byte[16];
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                await s.ReadExactlyAsync(head, _stop.Token);
                if (BinaryPrimitives.ReadUInt32BigEndian(head) != 0x000055AA) return;
                uint seq = BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(4)), cmd = BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(8));
                var rest = new byte[BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(12))];
                await s.ReadExactlyAsync(rest, _stop.Token);
                var payload = rest[..^8];
                byte[]? reply = cmd switch
                {
                    0x09 => [],
                    0x07 or 0x0A => Answer(cmd, payload),
                    _ => null,
                };
                if (reply is null) return;
                await s.WriteAsync(Frame(seq, cmd, reply), _stop.Token);
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or EndOfStreamException) { }
    }

    private byte[]? Answer(uint cmd, byte[] payload)
    {
        if (payload.Length >= 15 && payload[0] == (byte)'3' && payload[1] == (byte)'.') payload = payload[15..];
        byte[] plain;
        using var aes = Aes.Create();
        aes.Key = _key;
        try { plain = aes.DecryptEcb(payload, PaddingMode.PKCS7); } catch (CryptographicException) { return null; }
        using var req = JsonDocument.Parse(plain);
        var answer = new Dictionary<string, JsonElement>();
        if (cmd == 0x07)
            foreach (var dp in req.RootElement.GetProperty("dps").EnumerateObject()) Dps[dp.Name] = answer[dp.Name] = dp.Value.Clone();
        else
            foreach (var dp in Dps) answer[dp.Key] = dp.Value;
        var json = JsonSerializer.SerializeToUtf8Bytes(new { devId = DeviceId, dps = answer });
        return aes.EncryptEcb(json, PaddingMode.PKCS7);
    }

    /// <summary>Reply frame: header, return code 0, payload, CRC-32 over everything before it, suffix.</summary>
    private static byte[] Frame(uint seq, uint cmd, byte[] payload)
    {
        var f = new byte[20 + payload.Length + 8];
        BinaryPrimitives.WriteUInt32BigEndian(f, 0x000055AA);
        BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(4), seq);
        BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(8), cmd);
        BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(12), (uint)(4 + payload.Length + 8));
        payload.CopyTo(f, 20);
        BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(20 + payload.Length), Crc32(f.AsSpan(0, 20 + payload.Length)));
        BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(24 + payload.Length), 0x0000AA55);
        return f;
    }

    /// <summary>Reflected CRC-32 (polynomial 0xEDB88320), as zlib computes it.</summary>
    private static uint Crc32(ReadOnlySpan<byte> data)
    {
        uint crc = 0xFFFFFFFF;
        foreach (var b in data)
        {
            crc ^= b;
            for (var i = 0; i < 8; i++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }

    public void Dispose() { _stop.Cancel(); _listener.Stop(); }
}
