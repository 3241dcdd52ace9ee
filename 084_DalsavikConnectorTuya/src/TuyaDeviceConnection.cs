/*
 * Keeps one TCP session to a device on port 6668 and speaks the framed, AES-encrypted v3.3
 * protocol over it. SendCommandAsync and QueryStatusAsync build a JSON payload;
 * ExecuteCommandAsync encrypts it, adds the "3.3" version prefix and wraps it with BuildFrame
 * (header, CRC, suffix); SendAndReceiveAsync writes the frame and reads until the length field is
 * satisfied; ParseResponse and TryDecryptAndParse turn the reply into a TuyaResponse. A background
 * loop started by Start connects with exponential backoff and sends a heartbeat every 10 seconds.
 * The command path and the heartbeat path share _tcp and _stream, and both take the _commandGate
 * semaphore before touching the socket.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Dalsavik.Connector.Tuya
{
    /// <summary>
    /// Owns one TCP connection to a Tuya v3.3 device (port 6668). Handles encryption, heartbeat,
    /// command serialisation (single in-flight at a time), and automatic reconnect with exponential backoff.
    /// Channel factories fetch this from <see cref="TuyaConnectionManager"/> (one per device).
    /// </summary>
    public sealed class TuyaDeviceConnection : IAsyncDisposable
    {
        // ── Protocol constants ──────────────────────────────────────────────
        // Magic bytes read as BE uint32; used as frame markers on the wire.
        private const uint PrefixMagic = 0x000055AA;
        /// <summary>
        /// ParseResponse checks that the last four bytes of a reply equal this value.
        /// </summary>
        private const uint SuffixMagic = 0x0000AA55;

        /// <summary>
        /// Built once when the type is initialised and read by Crc32 for every outgoing frame.
        /// </summary>
        private static readonly uint[] CrcTable = BuildCrcTable();

        // Tuya v3.3 command codes
        private const uint CMD_CONTROL   = 0x07; // Control command — sets DPS values.
        private const uint CMD_HEARTBEAT = 0x09; // Heartbeat — keep-alive.
        private const uint CMD_DP_QUERY  = 0x0a; // DP query — request current state.

        /// <summary>
        /// Fixed for every device; TryConnectAsync and the error and log messages use it together
        /// with Ip.
        /// </summary>
        private const int Port = 6668;

        // ── Instance state ──────────────────────────────────────────────────
        private readonly string              _deviceId;
        /// <summary>
        /// Encoding.ASCII yields one byte per character, so the 16-byte check in the send methods
        /// equals a 16-character key, which makes this an AES-128 key.
        /// </summary>
        private readonly byte[]              _keyBytes; // Pre-converted localKey bytes for AES.
        private readonly ILogger             _log;

        /// <summary>
        /// Created by TryConnectAsync and set back to null by Disconnect; IsConnected depends on
        /// it.
        /// </summary>
        private TcpClient?    _tcp;
        private NetworkStream? _stream;
        /// <summary>
        /// Set once by DisposeAsync; it ends the heartbeat loop and makes IsConnected false.
        /// </summary>
        private bool          _disposed;

        // Sequence number for outgoing frames, uint32 big-endian on the wire.
        private uint _seqNo;

        /// <summary>
        /// TuyaConnectionManager.GetOrCreate compares Ip and LocalKey with the requested values to
        /// decide whether to replace this connection.
        /// </summary>
        public string          Ip { get; }
        public string          LocalKey { get; }
        /// <summary>
        /// UTC time of the last heartbeat that got any reply; null until the first one succeeds.
        /// </summary>
        public DateTime?       LastHeartbeatAt { get; private set; }
        /// <summary>
        /// TcpClient.Connected reflects the last socket operation, so a peer that vanished silently
        /// can still read as connected until an I/O call fails and Disconnect runs.
        /// </summary>
        public bool            IsConnected => _tcp?.Connected == true && !_disposed;

        // Serialises all protocol I/O; only one command is in flight at a time.
        private readonly SemaphoreSlim       _commandGate = new(1, 1);
        /// <summary>
        /// Its token is given only to the heartbeat loop; DisposeAsync cancels it to end that loop.
        /// </summary>
        private readonly CancellationTokenSource _cts     = new();

        /// <summary>
        /// Opens no socket; the first connect happens in the heartbeat loop or lazily in
        /// ExecuteCommandAsync.
        /// </summary>
        public TuyaDeviceConnection(string deviceId, string ip, string localKey, ILogger log)
        {
            _deviceId = deviceId;
            Ip        = ip;
            LocalKey  = localKey;
            _log      = log;
            _keyBytes = Encoding.ASCII.GetBytes(localKey);
        }

        /// <summary>Starts the background heartbeat loop. Called once by the connection manager.</summary>
        public void Start()
        {
            // The loop task is not kept or awaited; it ends when _cts is cancelled or _disposed is
            // set.
            _ = HeartbeatLoopAsync(_cts.Token);
        }

        // ------------------------------------------------------------------
        // Public API
        // ------------------------------------------------------------------

        /// <summary>Sends a Control command with the given DPS map. Connects lazily if needed.</summary>
        public async Task<TuyaResponse> SendCommandAsync(
            Dictionary<string, object?> dps,
            int timeoutMs,
            CancellationToken ct)
        {
            // A key of the wrong length is reported as an error response rather than an exception,
            // before any JSON is built or the gate is taken.
            if (_keyBytes.Length != 16)
                return TuyaResponse.Error("localKey must be exactly 16 characters.");

            long epoch = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // devId and uid both carry the device ID; the dps map is serialised as given, so null
            // values become JSON null.
            var payloadObj = new
            {
                devId = _deviceId,
                uid = _deviceId,
                t = epoch.ToString(),
                dps
            };
            // The anonymous type's property names become the JSON keys exactly as written.
            string json = JsonSerializer.Serialize(payloadObj);
            return await ExecuteCommandAsync(CMD_CONTROL, json, timeoutMs, ct);
        }

        /// <summary>Sends a DP_QUERY request. The device responds with its current DP state.</summary>
        public async Task<TuyaResponse> QueryStatusAsync(int timeoutMs, CancellationToken ct)
        {
            // Same key-length guard as SendCommandAsync.
            if (_keyBytes.Length != 16)
                return TuyaResponse.Error("localKey must be exactly 16 characters.");

            long epoch = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The query adds gwId and carries no dps, asking the device for its whole state.
            var payloadObj = new
            {
                gwId = _deviceId,
                devId = _deviceId,
                uid = _deviceId,
                t = epoch.ToString()
            };

            string json = JsonSerializer.Serialize(payloadObj);
            return await ExecuteCommandAsync(CMD_DP_QUERY, json, timeoutMs, ct);
        }

        // ------------------------------------------------------------------
        // Internal command execution
        // ------------------------------------------------------------------

        private async Task<TuyaResponse> ExecuteCommandAsync(
            uint command,
            string jsonPayload,
            int timeoutMs,
            CancellationToken ct)
        {
            // The same timeoutMs budget is used for the gate wait, the connect and the read, so
            // with 5000 a call can take up to about 15 seconds; cancellation of ct throws here
            // instead of returning false.
            if (!await _commandGate.WaitAsync(timeoutMs, ct))
                return TuyaResponse.Error("Command queue timeout — another command is still in flight.");

            // Once the gate is held, the finally block releases it on every path, including the
            // early returns.
            try
            {
                // Connects lazily when the heartbeat loop has not connected yet or a failure has
                // dropped the socket.
                if (!IsConnected)
                {
                    bool connected = await TryConnectAsync(timeoutMs, ct);
                    if (!connected)
                        return TuyaResponse.Error($"Not connected to {Ip}:{Port}.");
                }

                // PKCS7 pads to the next 16-byte multiple, so a 70-byte JSON string encrypts to 80
                // bytes.
                byte[]? encrypted = AesEcbEncrypt(_keyBytes, Encoding.UTF8.GetBytes(jsonPayload));
                if (encrypted == null)
                    return TuyaResponse.Error("Encryption failed.");

                // Tuya v3.3: every payload is prefixed with "3.3" + 12 zero padding bytes.
                var versionPrefix = new byte[15]; // "3.3" + 12×0x00
                // Writes the three ASCII characters at offset 0; the other 12 bytes keep the zero
                // value of the new array.
                Encoding.ASCII.GetBytes("3.3", 0, 3, versionPrefix, 0);

                // Payload is the 15-byte prefix followed by the ciphertext, e.g. 15 + 80 = 95
                // bytes.
                var payloadWithPrefix = new byte[versionPrefix.Length + encrypted.Length];
                Buffer.BlockCopy(versionPrefix, 0, payloadWithPrefix, 0, versionPrefix.Length);
                Buffer.BlockCopy(encrypted,     0, payloadWithPrefix, versionPrefix.Length, encrypted.Length);

                // BuildFrame adds 24 bytes of header, CRC and suffix, so a 95-byte payload gives a
                // 119-byte frame.
                byte[] frame = BuildFrame(command, payloadWithPrefix);

                return await SendAndReceiveAsync(frame, timeoutMs, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is excluded by the filter and reaches the caller, while the finally
                // block still releases the gate.
                Disconnect(); // Drop the connection on serious errors to force a reconnect.
                _log.LogWarning(ex, "[Tuya:{Id}] Command failed.", _deviceId);
                return TuyaResponse.Error("Unable to complete the Tuya command. Check device connection and local key.");
            }
            finally
            {
                _commandGate.Release();
            }
        }

        /// <summary>
        /// Callers hold _commandGate, so no other send or read runs on _stream at the same time.
        /// </summary>
        private async Task<TuyaResponse> SendAndReceiveAsync(byte[] frame, int timeoutMs, CancellationToken ct)
        {
            if (_stream == null)
                return TuyaResponse.Error("No active stream.");

            try
            {
                // Any write or flush failure drops the socket so the next command or heartbeat
                // reconnects.
                await _stream.WriteAsync(frame, ct);
                await _stream.FlushAsync(ct);
            }
            catch (Exception ex)
            {
                Disconnect();
                _log.LogWarning(ex, "[Tuya:{Id}] Send failed.", _deviceId);
                return TuyaResponse.Error("Unable to send data to the Tuya device. Check network connectivity.");
            }

            // Read response — device may send a partial frame, keep reading until the frame length is reached.
            try
            {
                // Response buffer. Big enough for a full DP_QUERY payload.
                const int InitialBufferSize = 4096;
                // The loop ends when a whole frame is present or when this buffer is full,
                // whichever comes first.
                byte[] buf = new byte[InitialBufferSize];
                int totalRead = 0;

                // The read is cancelled by either the caller's token or the timeout; both land in
                // the OperationCanceledException handler, so caller cancellation also yields the
                // timed-out error instead of throwing.
                using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                readCts.CancelAfter(timeoutMs);

                while (totalRead < buf.Length)
                {
                    int read = await _stream.ReadAsync(buf.AsMemory(totalRead, buf.Length - totalRead), readCts.Token);
                    // A zero-byte read means the device closed the connection.
                    if (read == 0)
                    {
                        Disconnect();
                        return TuyaResponse.Error("Connection closed by device.");
                    }
                    totalRead += read;

                    // Check if we have a complete frame by reading the length field (offset 12).
                    if (totalRead >= 20)
                    {
                        // The length field counts the bytes after the 16-byte header; a value of
                        // 44 means the frame is complete at 60 bytes.
                        uint frameLen = BinaryPrimitives.ReadUInt32BigEndian(buf.AsSpan(12, 4));
                        int expectedTotal = 16 + (int)frameLen; // offset 16 after prefix+seqno+cmd+length
                        if (totalRead >= expectedTotal) break;
                    }
                }

                // Only the bytes actually read are passed on, not the unused tail of the buffer.
                return ParseResponse(buf.AsSpan(0, totalRead), _keyBytes);
            }
            catch (OperationCanceledException)
            {
                // A timed-out read leaves the stream in an unknown position, so the socket is
                // dropped rather than reused.
                Disconnect();
                return TuyaResponse.Error("Response read timed out.");
            }
            catch (Exception ex)
            {
                Disconnect();
                _log.LogWarning(ex, "[Tuya:{Id}] Read failed.", _deviceId);
                return TuyaResponse.Error("Unable to read a response from the Tuya device. Check device connection and timeout.");
            }
        }

        // ------------------------------------------------------------------
        // Heartbeat loop + reconnect
        // ------------------------------------------------------------------

        private async Task HeartbeatLoopAsync(CancellationToken ct)
        {
            // Retry delays while offline run 1, 2, 4, 8, 16, 32, then stay at 60 seconds.
            var backoff = TimeSpan.FromSeconds(1);
            var maxBackoff = TimeSpan.FromSeconds(60);

            while (!ct.IsCancellationRequested && !_disposed)
            {
                if (!IsConnected)
                {
                    bool connected;
                    // Taking the gate keeps a connect from replacing _tcp and _stream while a
                    // command is using them.
                    try { await _commandGate.WaitAsync(ct); } catch (OperationCanceledException) { break; }
                    try
                    {
                        // Checked again under the gate because a command may have connected while
                        // this loop was waiting.
                        connected = IsConnected || await TryConnectAsync(5000, ct);
                    }
                    finally
                    {
                        _commandGate.Release();
                    }
                    if (!connected)
                    {
                        _log.LogDebug("[Tuya:{Id}] Connect failed. Backoff {Sec}s.", _deviceId, backoff.TotalSeconds);
                        try { await Task.Delay(backoff, ct); } catch (OperationCanceledException) { break; }
                        // Doubling capped at maxBackoff: after 32 the next value is min(64, 60) =
                        // 60.
                        backoff = TimeSpan.FromSeconds(Math.Min(backoff.TotalSeconds * 2, maxBackoff.TotalSeconds));
                        continue;
                    }
                    // A fresh connection starts the next failure sequence again at one second.
                    backoff = TimeSpan.FromSeconds(1); // Reset after successful connect.
                }

                // Send heartbeat.
                bool ok = await SendHeartbeatAsync(ct);
                // Success means only that the device sent back at least one byte.
                if (ok)
                {
                    LastHeartbeatAt = DateTime.UtcNow;
                    // A working heartbeat also resets the backoff for the next outage.
                    backoff = TimeSpan.FromSeconds(1);
                }
                else
                {
                    // Dropped under the gate, so a command in flight keeps its socket until it ends.
                    try { await _commandGate.WaitAsync(ct); } catch (OperationCanceledException) { break; }
                    // Disconnect runs under the gate so it never closes a socket a command is
                    // using.
                    try { Disconnect(); } finally { _commandGate.Release(); }
                    // Skips the 10-second delay, so the reconnect is attempted at once.
                    continue; // Reconnect on next iteration.
                }

                // Heartbeat every 10s.
                try { await Task.Delay(10_000, ct); } catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>
        /// If a command holds the gate for more than 3 seconds this returns false, and the loop
        /// then drops the connection after that command finishes.
        /// </summary>
        private async Task<bool> SendHeartbeatAsync(CancellationToken ct)
        {
            if (!await _commandGate.WaitAsync(3000, ct))
                return false;

            try
            {
                // No stream means there is nothing to ping; the loop treats this as a failed
                // heartbeat.
                if (_stream == null) return false;

                // An empty payload gives a 24-byte frame whose length field is 8.
                byte[] hbFrame = BuildFrame(CMD_HEARTBEAT, []);
                await _stream.WriteAsync(hbFrame, ct);
                await _stream.FlushAsync(ct);

                // Wait for reply with a short timeout.
                var replyBuf = new byte[256];
                using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                readCts.CancelAfter(5000);
                // The reply's content is not parsed; a read of 0 bytes means the device closed and
                // counts as failure.
                int read = await _stream.ReadAsync(replyBuf, readCts.Token);
                return read > 0;
            }
            catch (Exception ex)
            {
                // The 5-second read timeout and cancellation of ct both end here as
                // OperationCanceledException and return false.
                _log.LogDebug(ex, "[Tuya:{Id}] Heartbeat read failed.", _deviceId);
                return false;
            }
            finally
            {
                _commandGate.Release();
            }
        }

        /// <summary>
        /// Both callers hold _commandGate, so replacing _tcp and _stream here does not race with a
        /// send or read.
        /// </summary>
        private async Task<bool> TryConnectAsync(int timeoutMs, CancellationToken ct)
        {
            // Releases any previous socket before a new TcpClient replaces it.
            Disconnect(); // Clean up any stale state.

            try
            {
                _tcp = new TcpClient();
                using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                connectCts.CancelAfter(timeoutMs);
                // The linked token stops the attempt after timeoutMs or when the caller cancels.
                await _tcp.ConnectAsync(Ip, Port, connectCts.Token);
                _stream = _tcp.GetStream();
                _log.LogInformation("[Tuya:{Id}] Connected to {Ip}:{Port}.", _deviceId, Ip, Port);
                return true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogDebug("[Tuya:{Id}] Connect to {Ip}:{Port} failed: {Msg}", _deviceId, Ip, Port, ex.Message);
                Disconnect();
                return false;
            }
            catch (OperationCanceledException)
            {
                // Timeout or cancellation is reported as false rather than thrown, so
                // ExecuteCommandAsync turns it into a "Not connected" error.
                Disconnect();
                return false;
            }
        }

        /// <summary>
        /// Can be called repeatedly; each dispose is wrapped on its own so a failing stream dispose
        /// does not skip the TcpClient.
        /// </summary>
        private void Disconnect()
        {
            try { _stream?.Dispose(); } catch (Exception ex) { _log.LogDebug(ex, "[Tuya:{Id}] Stream dispose failed (best effort).", _deviceId); }
            try { _tcp?.Dispose();    } catch (Exception ex) { _log.LogDebug(ex, "[Tuya:{Id}] TCP dispose failed (best effort).", _deviceId); }
            _stream = null;
            _tcp    = null;
        }

        /// <summary>
        /// Contains no await and completes synchronously; a second call returns immediately.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (_disposed) return;
            _disposed = true;
            // Cancelling ends the heartbeat loop at its next delay or gate wait.
            _cts.Cancel();
            _cts.Dispose();
            Disconnect();
            _commandGate.Dispose();
        }

        // ------------------------------------------------------------------
        // Protocol helpers
        // ------------------------------------------------------------------

        /// <summary>Builds a complete Tuya v3.3 frame around a (possibly empty) payload.</summary>
        private byte[] BuildFrame(uint command, byte[] payload)
        {
            // Each frame gets a new number, starting at 1 for the first one sent.
            uint seq = Interlocked.Increment(ref _seqNo);

            // payloadLen = payload + 8: the 4-byte CRC + 4-byte suffix are counted in the length field.
            int payloadLen = payload.Length + 8;

            // total = 16 (header) + payload.Length + 8 (CRC + suffix)
            var frame = new byte[16 + payload.Length + 8];
            Span<byte> span = frame;

            // Header layout: prefix at 0, sequence at 4, command at 8, length at 12, each a
            // big-endian uint32.
            BinaryPrimitives.WriteUInt32BigEndian(span[0..],  PrefixMagic);
            BinaryPrimitives.WriteUInt32BigEndian(span[4..],  seq);
            BinaryPrimitives.WriteUInt32BigEndian(span[8..],  command);
            BinaryPrimitives.WriteUInt32BigEndian(span[12..], (uint)payloadLen);

            // The payload starts at offset 16, right after the header.
            payload.CopyTo(span[16..]);

            // CRC covers prefix+seq+cmd+length+payload, but NOT CRC itself or suffix.
            uint crc = Crc32(frame, 0, 16 + payload.Length);
            // With an empty payload the CRC goes at offset 16 and the suffix at 20, for 24 bytes
            // in total.
            BinaryPrimitives.WriteUInt32BigEndian(span[(16 + payload.Length)..], crc);

            BinaryPrimitives.WriteUInt32BigEndian(span[(20 + payload.Length)..], SuffixMagic);
            return frame;
        }

        /// <summary>Parses an inbound Tuya v3.3 response buffer.</summary>
        private TuyaResponse ParseResponse(ReadOnlySpan<byte> buf, byte[] key)
        {
            // 24 bytes is the smallest frame: 16-byte header, 4-byte CRC, 4-byte suffix.
            if (buf.Length < 24)
                return TuyaResponse.Error("Response too short.");

            // Validate prefix + suffix markers.
            uint pre = BinaryPrimitives.ReadUInt32BigEndian(buf[0..4]);
            // The suffix is read from the end of the bytes received, not from the offset given by
            // the length field.
            uint suf = BinaryPrimitives.ReadUInt32BigEndian(buf[^4..]);
            if (pre != PrefixMagic || suf != SuffixMagic)
                return TuyaResponse.Error("Invalid response frame markers.");

            // Replies carry a return code in the four bytes after the header.
            uint retCode = BinaryPrimitives.ReadUInt32BigEndian(buf[16..20]);
            // Subtracting 12 removes return code, CRC and suffix: a length of 44 leaves 32
            // encrypted bytes at offsets 20 to 51, then CRC at 52 and suffix at 56, in a 60-byte
            // frame.
            int encLen = (int)BinaryPrimitives.ReadUInt32BigEndian(buf[12..16]) - 12;

            if (encLen < 0 || 20 + encLen > buf.Length - 8)
            {
                // Fallback: treat the frame as carrying no return code before the payload.
                encLen = (int)BinaryPrimitives.ReadUInt32BigEndian(buf[12..16]) - 8;
                // Without a return code the payload starts at 16 and the length field minus 8
                // gives its size.
                if (encLen >= 0 && 16 + encLen <= buf.Length - 8)
                {
                    var rawPayload = buf.Slice(16, encLen).ToArray();
                    return TryDecryptAndParse(rawPayload, key, retCode);
                }
                return TuyaResponse.Error("Malformed response length.");
            }

            // The CRC bytes after the payload are skipped; only the encrypted slice is decrypted.
            var enc = buf.Slice(20, encLen).ToArray();
            return TryDecryptAndParse(enc, key, retCode);
        }

        private TuyaResponse TryDecryptAndParse(byte[] data, byte[] key, uint retCode)
        {
            // An empty payload with return code 0, such as a bare acknowledgement, is a success
            // with no DPS and an empty raw string.
            if (data.Length == 0 && retCode == 0)
                return new TuyaResponse(true, null, new Dictionary<string, JsonElement>(), string.Empty);

            // The whole payload is tried first; if that fails and a 15-byte version prefix is
            // present, the rest is tried.
            byte[]? decrypted = TryDecrypt(data, key);

            // Fallback: strip leading 15-byte version prefix.
            if (decrypted == null && data.Length > 15)
                decrypted = TryDecrypt(data.AsSpan(15).ToArray(), key);

            // Both attempts failed, which is what a wrong local key typically produces.
            if (decrypted == null)
                return TuyaResponse.Error($"Cannot decrypt response (retCode={retCode}). Check local key.");

            try
            {
                // Trailing NUL characters are trimmed so JsonDocument.Parse does not reject them.
                string json = Encoding.UTF8.GetString(decrypted).TrimEnd('\0');
                using var doc = JsonDocument.Parse(json);
                var dps = new Dictionary<string, JsonElement>();
                // Only a "dps" object is copied; any other top-level fields stay in the raw JSON
                // string.
                if (doc.RootElement.TryGetProperty("dps", out var dpsEl) && dpsEl.ValueKind == JsonValueKind.Object)
                {
                    foreach (var prop in dpsEl.EnumerateObject())
                        dps[prop.Name] = prop.Value.Clone();
                }
                // Clone above keeps each JsonElement valid after the using disposes the document.
                return new TuyaResponse(true, null, dps, json);
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "[Tuya:{Id}] Response JSON parse failed.", _deviceId);
                return TuyaResponse.Error("Device returned an unreadable response. Check the local key.");
            }
        }

        // ------------------------------------------------------------------
        // AES-128-ECB
        // ------------------------------------------------------------------

        private byte[]? AesEcbEncrypt(byte[] key, byte[] plain)
        {
            try
            {
                // ECB with PKCS7 padding and the 16-byte key, matching TryDecrypt.
                using var aes = Aes.Create();
                aes.Mode      = CipherMode.ECB;
                aes.Padding   = PaddingMode.PKCS7;
                aes.Key       = key;
                using var enc = aes.CreateEncryptor();
                return enc.TransformFinalBlock(plain, 0, plain.Length);
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "[Tuya:{Id}] AES encrypt failed.", _deviceId);
                return null;
            }
        }

        private byte[]? TryDecrypt(byte[] cipher, byte[] key)
        {
            // A 95-byte payload fails this check; after the 15-byte prefix is removed, 80 bytes
            // pass.
            if (cipher.Length == 0 || cipher.Length % 16 != 0) return null;
            try
            {
                using var aes = Aes.Create();
                aes.Mode      = CipherMode.ECB;
                aes.Padding   = PaddingMode.PKCS7;
                aes.Key       = key;
                using var dec = aes.CreateDecryptor();
                // With a wrong key the PKCS7 padding check usually fails and throws, which the
                // catch turns into null.
                return dec.TransformFinalBlock(cipher, 0, cipher.Length);
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "[Tuya:{Id}] AES decrypt failed.", _deviceId);
                return null;
            }
        }

        // ------------------------------------------------------------------
        // CRC-32 — no zlib, inline ISO 3309 (polynomial 0xEDB88320)
        // ------------------------------------------------------------------

        private static uint[] BuildCrcTable()
        {
            // Reflected table: each entry is its byte shifted right eight times, XORed with the
            // polynomial whenever the bit shifted out was 1.
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint crc = i;
                for (int j = 0; j < 8; j++)
                    crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
                table[i] = crc;
            }
            return table;
        }

        private static uint Crc32(byte[] data, int offset, int length)
        {
            // Starts with all ones and XORs the result with all ones, as standard CRC-32 does.
            uint crc = 0xFFFFFFFF;
            for (int i = 0; i < length; i++)
                crc = CrcTable[(crc ^ data[offset + i]) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFF;
        }
    }
}
