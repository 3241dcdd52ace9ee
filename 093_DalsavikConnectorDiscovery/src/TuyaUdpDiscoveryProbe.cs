using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Discovery;

namespace Dalsavik.Connector.Discovery;

/// <summary>
/// Listens for the broadcasts Tuya devices send on the LAN: UDP 6666 (plain JSON, protocol 3.1)
/// and 6667 (AES-128-ECB with the well-known UDP key, 3.3+). Each frame is 0x000055AA, seq,
/// command, length, [return code], payload, CRC, 0x0000AA55.
/// </summary>
public sealed class TuyaUdpDiscoveryProbe : IDiscoveryProbe, IDiscoveryProbeMetadata
{
    /// <summary>
    /// The AES key is the 16-byte MD5 of a fixed string, which makes the cipher AES-128.
    /// </summary>
    private static readonly byte[] UdpKey = MD5.HashData(Encoding.ASCII.GetBytes("yGAdlopoPVldABfn"));
    private readonly ILogger<TuyaUdpDiscoveryProbe> _log;

    public TuyaUdpDiscoveryProbe(ILogger<TuyaUdpDiscoveryProbe> log) => _log = log;

    public string Protocol => "tuya";
    public string DisplayName => "Tuya (LAN broadcast)";
    public string Icon => "💡";
    public string BadgeColor => "bg-amber-100 text-amber-700";

    public IReadOnlyList<DiscoveryOptionDescriptor> SupportedOptions => new[]
    {
        new DiscoveryOptionDescriptor { Key = "tuya.ports", Label = "UDP ports", Type = "text", Default = "6666,6667" },
        new DiscoveryOptionDescriptor { Key = "tuya.listenSeconds", Label = "Listen duration (seconds)", Type = "number", Default = "6" },
    };

    public async Task ProbeAsync(DiscoveryOptions options, Action<DiscoveredDevice> onFound, CancellationToken ct)
    {
        var extras = options.ExtraOptions;
        var ports = (extras.GetValueOrDefault("tuya.ports") ?? "6666,6667")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(int.Parse).ToArray();
        int seconds = int.TryParse(extras.GetValueOrDefault("tuya.listenSeconds"), out var s) ? s : 6;

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var listen = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Both listeners share this deadline, clamped to 1..TimeoutSeconds (at least 1).
        listen.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(seconds, 1, Math.Max(options.TimeoutSeconds, 1))));
        // One listener per port, all writing to the same seen set.
        await Task.WhenAll(ports.Select(port => ListenAsync(port, seen, onFound, listen.Token))).ConfigureAwait(false);
        // Listeners end quietly on the deadline. Only caller cancellation surfaces here as an
        // exception.
        ct.ThrowIfCancellationRequested();
        _log.LogInformation("[TuyaProbe] Found {Count} Tuya device(s).", seen.Count);
    }

    private async Task ListenAsync(int port, HashSet<string> seen, Action<DiscoveredDevice> onFound, CancellationToken ct)
    {
        using var udp = new UdpClient();
        // ReuseAddress must be set before Bind so the port can be shared with other listeners on
        // this machine.
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        try
        {
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, port));
        }
        catch (SocketException ex)
        {
            // A port that cannot be bound is skipped; the other ports still listen.
            _log.LogInformation("[TuyaProbe] UDP {Port} unavailable: {Msg}", port, ex.Message);
            return;
        }

        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult r;
            // Both the deadline and caller cancellation end this listener.
            try { r = await udp.ReceiveAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            catch (SocketException) { continue; }

            var info = TryDecode(r.Buffer);
            // gwId is preferred, with devId as the fallback. Frames with neither, or that fail to
            // decode, are dropped.
            var id = info?.GetValueOrDefault("gwId") ?? info?.GetValueOrDefault("devId");
            if (info is null || id is null)
                continue;
            // Listeners on different ports run concurrently and HashSet is not thread-safe, so
            // every access takes the lock.
            lock (seen)
            {
                if (!seen.Add(id))
                    continue;
            }

            // The ip from the payload wins over the sender address and is written back, so
            // Metadata always holds ip and udpPort.
            var ip = info.GetValueOrDefault("ip") ?? r.RemoteEndPoint.Address.ToString();
            info["ip"] = ip;
            info["udpPort"] = port.ToString();
            onFound(new DiscoveredDevice
            {
                DiscoveryKey = $"tuya:{id}",
                Protocol = "tuya",
                Address = ip,
                FriendlyName = info.GetValueOrDefault("productKey") is { } pk ? $"Tuya {pk}" : $"Tuya device {id}",
                SuggestedConnectorId = "tuya",
                Metadata = info,
            });
        }
    }

    private static Dictionary<string, string>? TryDecode(byte[] frame)
    {
        // prefix(4) seq(4) cmd(4) len(4) ... crc(4) suffix(4)
        if (frame.Length < 28 || frame[0] != 0x00 || frame[1] != 0x00 || frame[2] != 0x55 || frame[3] != 0xAA)
            return null;
        // The payload stops before the trailing CRC and suffix, 8 bytes.
        int end = frame.Length - 8;
        int start = 16;
        // A return code (4 bytes, 0) precedes the payload in device-to-client frames.
        if (frame[16] == 0 && frame[17] == 0 && frame[18] == 0 && frame[19] == 0)
            start = 20;
        // A 28-byte frame with a return code gives a 0-byte payload and is dropped. Without a
        // return code the same frame gives 4 bytes.
        var payload = frame.AsSpan(start, end - start).ToArray();
        if (payload.Length == 0)
            return null;
        // A payload starting with '{' is plain JSON (protocol 3.1). Anything else goes through AES
        // decryption.
        if (payload[0] != (byte)'{')
        {
            try
            {
                using var aes = Aes.Create();
                aes.Key = UdpKey;
                // A wrong key or bad padding throws CryptographicException, and the frame is
                // dropped.
                payload = aes.DecryptEcb(payload, PaddingMode.PKCS7);
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        try
        {
            using var doc = JsonDocument.Parse(payload);
            // Values go through ToString, so numbers and booleans become text. Property names
            // match without regard to case.
            return doc.RootElement.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.ToString(), StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
