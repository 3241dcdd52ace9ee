/*
 * Talks to a Tuya device with a single TCP exchange per call. The public methods build a JSON
 * request; ExchangeAsync encrypts it with AES-ECB under the 16-byte local key and prefixes a
 * 15-byte "3.3" header. It wraps the result in a frame with sequence number, command, length,
 * CRC-32 and suffix, sends it to port 6668 and reads back one reply. ParseResponse checks the
 * reply's markers and length, and TryDecryptAndParse decrypts it and extracts the dps object.
 * Network, key, encryption and parse failures come back as a TuyaResponse with Ok false rather
 * than being thrown; the only mutable state shared across calls is the sequence counter.
 */
using Microsoft.Extensions.Logging;
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Dalsavik.Connector.Tuya;

/// <summary>
/// Tuya local device protocol client (v3.3).
/// Implements the binary frame format used by Tuya devices on port 6668.
/// </summary>
internal static class TuyaLocalClient
{
    // Tuya 3.3 frame markers
    private const uint PrefixMagic = 0x000055AA;
    private const uint SuffixMagic = 0x0000AA55;
    /// <summary>
    /// NullLogger discards every entry, so the LogDebug calls in this class produce no output as
    /// written.
    /// </summary>
    private static readonly ILogger _log = Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;

    // Tuya 3.3 commands
    private const uint CMD_CONTROL   = 0x07;
    private const uint CMD_STATUS    = 0x08;
    private const uint CMD_DP_QUERY  = 0x0A;

    private const int DefaultPort    = 6668;
    private const int DefaultTimeout = 5000;

    /// <summary>
    /// Shared by all calls; Interlocked.Increment in BuildFrame gives concurrent frames distinct
    /// numbers, starting from 1.
    /// </summary>
    private static uint _seqNo = 0;

    // ── Public API ─────────────────────────────────────────────────────────

    public static Task<TuyaResponse> SendCommandAsync(
        string ip, string deviceId, string localKey,
        Dictionary<string, object?> dps, int timeoutMs = DefaultTimeout,
        CancellationToken ct = default)
    {
        // The Unix time in seconds is sent as a string, and dps is serialized as a nested JSON
        // object keyed by DP index, e.g. {"20":true}.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var payload = JsonSerializer.Serialize(new
        {
            devId   = deviceId,
            gwId    = deviceId,
            t        = timestamp.ToString(),
            dps
        });
        return ExchangeAsync(ip, localKey, CMD_CONTROL, payload, timeoutMs, ct);
    }

    public static Task<TuyaResponse> QueryStatusAsync(
        string ip, string deviceId, string localKey,
        int timeoutMs = DefaultTimeout, CancellationToken ct = default)
    {
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The query names the device in devId, gwId and uid and carries no dps; it is sent with
        // CMD_DP_QUERY rather than the control command.
        var payload = JsonSerializer.Serialize(new
        {
            devId    = deviceId,
            gwId     = deviceId,
            uid      = deviceId,
            t        = timestamp.ToString()
        });
        return ExchangeAsync(ip, localKey, CMD_DP_QUERY, payload, timeoutMs, ct);
    }

    // ── Private helpers ────────────────────────────────────────────────────

    private static async Task<TuyaResponse> ExchangeAsync(
        string ip, string localKey, uint command, string jsonPayload,
        int timeoutMs, CancellationToken ct)
    {
        // The key is used as raw ASCII bytes and must yield exactly 16 of them, the AES-128 key
        // size; the same bytes later decrypt the reply.
        byte[] keyBytes;
        try
        {
            keyBytes = Encoding.ASCII.GetBytes(localKey);
            if (keyBytes.Length != 16)
                return TuyaResponse.Error("localKey must be exactly 16 characters.");
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "[TuyaLocalClient] localKey is not valid ASCII.");
            return TuyaResponse.Error("localKey is not valid ASCII.");
        }

        var plainBytes = Encoding.UTF8.GetBytes(jsonPayload);
        // PKCS7 always pads, so a 40-byte JSON becomes 48 bytes and a 48-byte one becomes 64.
        var encrypted = AesEcbEncrypt(keyBytes, plainBytes);
        if (encrypted == null)
            return TuyaResponse.Error("Encryption failed — check localKey.");

        // Tuya 3.3 payload framing: "3.3" version string (15 bytes, null-padded) + encrypted data
        var versionHeader = new byte[15];
        // Only the first 3 bytes are written and the other 12 stay zero; this header is sent
        // unencrypted ahead of the ciphertext.
        Encoding.ASCII.GetBytes("3.3", 0, 3, versionHeader, 0);

        var fullPayload = new byte[versionHeader.Length + encrypted.Length];
        Buffer.BlockCopy(versionHeader, 0, fullPayload, 0, versionHeader.Length);
        Buffer.BlockCopy(encrypted, 0, fullPayload, versionHeader.Length, encrypted.Length);

        var frame = BuildFrame(command, fullPayload);

        using var tcp = new TcpClient();
        try
        {
            // The linked source ends the connect either on caller cancellation or after timeoutMs;
            // both surface as OperationCanceledException and are reported as a timeout.
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            connectCts.CancelAfter(timeoutMs);
            await tcp.ConnectAsync(ip, DefaultPort, connectCts.Token);
        }
        catch (OperationCanceledException)
        {
            return TuyaResponse.Error($"TCP connect to {ip}:{DefaultPort} timed out.");
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "[TuyaLocalClient] TCP connect to {Ip}:{Port} failed.", ip, DefaultPort);
            return TuyaResponse.Error($"Unable to connect to the Tuya device at {ip}:{DefaultPort}. Check IP address and network.");
        }

        var stream = tcp.GetStream();
        stream.ReadTimeout  = timeoutMs;
        stream.WriteTimeout = timeoutMs;

        try
        {
            await stream.WriteAsync(frame, ct);
            await stream.FlushAsync(ct);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "[TuyaLocalClient] Send to {Ip} failed.", ip);
            return TuyaResponse.Error("Unable to send data to the Tuya device. Check network connectivity.");
        }

        try
        {
            // Reads until the peer closes, the 4096-byte buffer is full, or a whole frame has
            // arrived; readCts bounds the entire loop, not each individual read.
            var responseBuf = new byte[4096];
            var totalRead   = 0;

            using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            readCts.CancelAfter(timeoutMs);

            while (totalRead < responseBuf.Length)
            {
                var read = await stream.ReadAsync(responseBuf.AsMemory(totalRead), readCts.Token);
                if (read == 0) break;
                totalRead += read;

                // Try to detect a complete frame before blocking again
                if (totalRead >= 20)
                {
                    // Bytes 12..15 count every byte after the 16-byte header, so a length of 44
                    // means the frame is complete at 60 bytes and the loop stops without waiting
                    // for more.
                    var payloadLen = (int)BinaryPrimitives.ReadUInt32BigEndian(responseBuf.AsSpan(12, 4));
                    var frameLen   = 16 + payloadLen; // prefix(4)+seq(4)+cmd(4)+len(4) + payload
                    if (totalRead >= frameLen) break;
                }
            }

            return ParseResponse(responseBuf.AsSpan(0, totalRead), keyBytes);
        }
        catch (OperationCanceledException)
        {
            return TuyaResponse.Error("Response read timed out.");
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "[TuyaLocalClient] Response read from {Ip} failed.", ip);
            return TuyaResponse.Error("Unable to read a response from the Tuya device. Check device connection and timeout.");
        }
    }

    // ── Frame building ─────────────────────────────────────────────────────

    private static byte[] BuildFrame(uint command, byte[] payload)
    {
        var seqNum  = Interlocked.Increment(ref _seqNo);
        // The length field counts the payload plus the trailing CRC and suffix, but not the
        // 16-byte header; a 63-byte payload gives a length of 71 and an 87-byte frame.
        var lengthField = payload.Length + 8; // crc(4) + suffix(4)
        var frame   = new byte[16 + payload.Length + 8];
        var span    = frame.AsSpan();

        BinaryPrimitives.WriteUInt32BigEndian(span[..], PrefixMagic);
        BinaryPrimitives.WriteUInt32BigEndian(span[4..], seqNum);
        BinaryPrimitives.WriteUInt32BigEndian(span[8..], command);
        BinaryPrimitives.WriteUInt32BigEndian(span[12..], (uint)lengthField);
        payload.CopyTo(span[16..]);

        // The CRC covers the header and payload, bytes 0 up to 16 + payload length, and is written
        // just before the suffix.
        var crc = Crc32(frame, 0, 16 + payload.Length);
        BinaryPrimitives.WriteUInt32BigEndian(span[(16 + payload.Length)..], crc);
        BinaryPrimitives.WriteUInt32BigEndian(span[(20 + payload.Length)..], SuffixMagic);

        return frame;
    }

    // ── Response parsing ───────────────────────────────────────────────────

    private static TuyaResponse ParseResponse(ReadOnlySpan<byte> buf, byte[] key)
    {
        if (buf.Length < 24)   // prefix + seq + cmd + len + suffix minimum
            return TuyaResponse.Error("Response too short.");

        var prefix = BinaryPrimitives.ReadUInt32BigEndian(buf[..4]);
        // The suffix is read from the last 4 bytes received, so this check assumes the buffer ends
        // where the frame ends.
        var suffix = BinaryPrimitives.ReadUInt32BigEndian(buf[^4..]);

        if (prefix != PrefixMagic || suffix != SuffixMagic)
            return TuyaResponse.Error("Invalid response frame markers.");

        // Replies carry a 4-byte return code right after the header, at bytes 16..19; it is used
        // only in the decrypt error message.
        var retCode = BinaryPrimitives.ReadUInt32BigEndian(buf[16..20]);
        var rawLen  = (int)BinaryPrimitives.ReadUInt32BigEndian(buf[12..16]);
        // Tuya firmware often reports length as (actual - 12) for responses
        var payloadLen = rawLen - 12;
        // First reading: the length covers return code, payload, CRC and suffix, so payload =
        // length - 12, starting at byte 20. With length 44 in a 60-byte buffer, the payload is 32
        // bytes at 20..51, ending exactly where the CRC starts at 52. If that does not fit, the
        // length is taken as excluding the return code, with payload = length - 8 starting at byte
        // 16.
        if (payloadLen < 0 || 20 + payloadLen > buf.Length - 8)
        {
            payloadLen = rawLen - 8;
            if (payloadLen >= 0 && 16 + payloadLen <= buf.Length - 8)
                return TryDecryptAndParse(buf.Slice(16, payloadLen).ToArray(), key, retCode);
            return TuyaResponse.Error("Malformed response length.");
        }

        return TryDecryptAndParse(buf.Slice(20, payloadLen).ToArray(), key, retCode);
    }

    private static TuyaResponse TryDecryptAndParse(byte[] data, byte[] key, uint retCode)
    {
        // Tuya 3.3 responses are prefixed with a 15-byte header (version string + padding)
        // before the AES-encrypted payload. Try without offset first, then with offset.
        var plain = TryDecrypt(data, key);
        // A wrong offset decrypts to bad padding and comes back null, so the next option is tried;
        // data whose length is not a multiple of 16 skips decryption entirely.
        if (plain == null && data.Length > 15)
            plain = TryDecrypt(data.AsSpan(15).ToArray(), key);
        if (plain == null && data.Length > 0)
        {
            // Fallback: device may return raw JSON without version prefix
            if (data[0] == '{' || data[0] == '[')
                plain = data;
        }

        if (plain == null)
            return TuyaResponse.Error($"Cannot decrypt response (retCode={retCode}).");

        try
        {
            var json = Encoding.UTF8.GetString(plain).TrimEnd('\0');
            using var doc = JsonDocument.Parse(json);
            // A reply with no dps property, or a dps that is not an object, still counts as Ok,
            // with an empty map.
            var dps = new Dictionary<string, JsonElement>();
            // Each value is cloned because the JsonDocument is disposed when this block exits,
            // which would invalidate the original elements.
            if (doc.RootElement.TryGetProperty("dps", out var dpsEl) && dpsEl.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in dpsEl.EnumerateObject())
                    dps[prop.Name] = prop.Value.Clone();
            }
            // RawJson keeps the decrypted text after NUL trimming.
            return new TuyaResponse(true, null, dps, json);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "[TuyaLocalClient] Response JSON parse failed.");
            return TuyaResponse.Error("Device returned an unreadable response. Check the local key.");
        }
    }

    private static byte[]? TryDecrypt(byte[] cipher, byte[] key)
    {
        // AES works on 16-byte blocks, so any other length cannot be ciphertext under this key.
        if (cipher.Length == 0 || cipher.Length % 16 != 0)
            return null;

        try
        {
            using var aes = Aes.Create();
            aes.Mode    = CipherMode.ECB;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key     = key;
            using var dec = aes.CreateDecryptor();
            return dec.TransformFinalBlock(cipher, 0, cipher.Length);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "[TuyaLocalClient] AES decrypt failed.");
            return null;
        }
    }

    private static byte[]? AesEcbEncrypt(byte[] key, byte[] plain)
    {
        try
        {
            using var aes = Aes.Create();
            aes.Mode    = CipherMode.ECB;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key     = key;
            using var enc = aes.CreateEncryptor();
            return enc.TransformFinalBlock(plain, 0, plain.Length);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "[TuyaLocalClient] AES encrypt failed.");
            return null;
        }
    }

    // ── CRC-32 ─────────────────────────────────────────────────────────────

    private static readonly uint[] CrcTable = BuildCrcTable();

    /// <summary>
    /// Builds the lookup table for the reflected CRC-32 polynomial 0xEDB88320, the same CRC used by
    /// zlib and Ethernet.
    /// </summary>
    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            var crc = i;
            for (var j = 0; j < 8; j++)
                crc = (crc & 1) != 0 ? (0xEDB88320 ^ (crc >> 1)) : (crc >> 1);
            table[i] = crc;
        }
        return table;
    }

    private static uint Crc32(byte[] data, int offset, int length)
    {
        // Starts from all ones and inverts at the end, the standard CRC-32 convention.
        var crc = 0xFFFFFFFF;
        for (var i = 0; i < length; i++)
            crc = CrcTable[(crc ^ data[offset + i]) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFF;
    }
}

/// <summary>
/// Error replies carry an empty Dps dictionary rather than null, so callers can look up DPs without
/// a null check.
/// </summary>
public sealed record TuyaResponse(bool Ok, string? ErrorMessage, Dictionary<string, JsonElement> Dps, string? RawJson)
{
    public static TuyaResponse Error(string msg) => new(false, msg, new(), null);
}
