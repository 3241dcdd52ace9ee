/*
 * Sends one Confirmable CoAP request over UDP and returns the payload, the raw reply code and
 * error text; a null payload always comes with a non-empty error. SendAsync resolves the host and
 * takes a message id from a process-wide counter. It builds the datagram with BuildMessage, sends
 * it on a new connected UdpClient and waits in ReceiveResponseAsync. That method skips empty ACKs
 * and hands the next datagram to ParseResponse. ParseResponse turns Reset and 4.xx/5.xx replies
 * into errors and otherwise lets ExtractPayload walk the options to the payload.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Dalsavik.Connectors.Coap;

/// <summary>
/// Minimal CoAP client over UDP (RFC 7252 Confirmable requests only).
/// Sends Confirmable (CON) requests and waits for a response.
/// </summary>
internal static class CoapClient
{
    /// <summary>CoAP method codes in the class-numeric format (class.number).</summary>
    internal enum Method : byte { GET = 0x01, PUT = 0x03, POST = 0x02, DELETE = 0x04 }

    private const byte HeaderFirstByte    = 0x40; // Ver=1, Type=0 (Confirmable), TKL=0
    private const byte PayloadMarker      = 0xFF;
    private const int  HeaderSize         = 4;    // ver+type+tkl | code | msg-id hi | msg-id lo
    private const int  TklMask            = 0x0F;
    private const int  CodeClassShift     = 5;
    private const int  CodeDetailMask     = 0x1F;
    private const int  UriPathOptionNumber = 11;
    private const int  ContentFormatOptionNumber = 12;
    private const int  Extended1ByteNibble = 13;
    private const int  Extended2ByteNibble = 14;
    private const int  Extended1ByteOffset = 13;
    private const int  Extended2ByteOffset = 269;
    private const int  ContentFormatText   = 0;
    private const int  ContentFormatJson   = 50;
    private const int  ContentFormatCbor   = 60;

    private static ushort _msgId;
    private static readonly object _lock = new();

    private static ushort NextMsgId()
    {
        // Pre-increment wraps 65535 to 0, which is then skipped, so 65535 is followed by 1 and 0
        // is never handed out. The lock stops concurrent callers from getting the same id.
        lock (_lock) { return ++_msgId == 0 ? ++_msgId : _msgId; }
    }

    /// <summary>
    /// Sends a CoAP request and returns (responsePayload, responseCode, error).
    /// </summary>
    public static async Task<(byte[]? Payload, byte ResponseCode, string Error)> SendAsync(
        string      host,
        int         port,
        Method      method,
        string      path,
        byte[]?     payload            = null,
        int?        contentFormatCode  = null,
        int         timeoutMs          = 3000,
        CancellationToken ct           = default)
    {
        var ip = await ResolveHostAsync(host, ct);
        var msgId = NextMsgId();

        var message = BuildMessage(msgId, method, path, payload, contentFormatCode);

        using var udp = new UdpClient();
        udp.Connect(new IPEndPoint(ip, port));
        await udp.SendAsync(message, message.Length);

        return await ReceiveResponseAsync(udp, timeoutMs, ct);
    }

    private static async Task<IPAddress> ResolveHostAsync(string host, CancellationToken ct)
    {
        if (IPAddress.TryParse(host, out var ip)) return ip;
        var addrs = await Dns.GetHostAddressesAsync(host, ct);
        // Prefers an IPv4 address and otherwise takes the first one. First throws if the lookup
        // yields no addresses.
        return addrs.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
               ?? addrs.First();
    }

    private static async Task<(byte[]? Payload, byte ResponseCode, string Error)> ReceiveResponseAsync(
        UdpClient udp, int timeoutMs, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timeout covers only the wait for a reply, including any separate response after an
        // empty ACK. Caller cancellation also lands in the catch below and is reported as a
        // timeout.
        cts.CancelAfter(timeoutMs);

        try
        {
            while (true)
            {
                var result = await udp.ReceiveAsync(cts.Token);
                // An empty ACK (type 2, code 0.00) means the response follows separately, so keep waiting.
                if (result.Buffer.Length >= HeaderSize && result.Buffer[1] == 0 && ((result.Buffer[0] >> 4) & 0x03) == 2)
                    continue;
                return ParseResponse(result.Buffer);
            }
        }
        catch (OperationCanceledException)
        {
            return (null, 0, $"CoAP request timed out after {timeoutMs}ms.");
        }
    }

    private static (byte[]? Payload, byte ResponseCode, string Error) ParseResponse(byte[] data)
    {
        if (data.Length < HeaderSize)
            return (null, 0, "Response too short.");

        // A Reset (type 3) means the server rejected the request.
        if (((data[0] >> 4) & 0x03) == 3)
            return (null, 0, "CoAP request was reset by the server.");

        var code  = data[1];
        // Code 0x84 (132) gives class 132 >> 5 = 4 and detail 132 & 0x1F = 4, reported as "CoAP
        // error 4.04".
        var rc    = code >> CodeClassShift;
        var dd    = code & CodeDetailMask;

        if (rc is 4 or 5) // client/server error
            return (null, code, $"CoAP error {rc}.{dd:D2}");

        return (ExtractPayload(data), code, string.Empty);
    }

    private static byte[] ExtractPayload(byte[] data)
    {
        var tokenLen = data[0] & TklMask;
        // Options start after the 4-byte header and the token, whose length is the low nibble of
        // the first byte.
        var pos = HeaderSize + tokenLen;

        while (pos < data.Length)
        {
            if (data[pos] == PayloadMarker)
            {
                pos++; // skip 0xFF marker
                break;
            }

            var deltaNibble = (data[pos] >> 4) & TklMask;
            var lenNibble   = (data[pos] & TklMask);
            pos++;
            // The high nibble is the delta and the low nibble the length. The delta is read only
            // to step over its extension bytes, because option numbers are not needed to find the
            // payload.
            if (ReadExtendedOptionValue(data, ref pos, deltaNibble) < 0)
                return [];
            var optLen = ReadExtendedOptionValue(data, ref pos, lenNibble);
            // A truncated extension or a length running past the datagram yields an empty payload
            // instead of an out-of-range read.
            if (optLen < 0 || optLen > data.Length - pos)
                return [];
            pos += optLen;
        }

        return pos < data.Length ? data[pos..] : [];
    }

    private static int ReadExtendedOptionValue(byte[] data, ref int pos, int nibble)
    {
        switch (nibble)
        {
            case Extended1ByteNibble:
                if (pos >= data.Length) return -1;
                // Nibble 13 means one extra byte plus 13, so 0x05 gives 18.
                return data[pos++] + Extended1ByteOffset;
            case Extended2ByteNibble:
                if (pos > data.Length - 2) return -1;
                // Nibble 14 means a big-endian 16-bit value plus 269, so 0x0001 gives 270.
                var value = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(pos, 2)) + Extended2ByteOffset;
                pos += 2;
                return value;
            default:
                return nibble;
        }
    }

    private static byte[] BuildMessage(ushort msgId, Method method, string path, byte[]? payload, int? contentFormat)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);

        bw.Write(HeaderFirstByte);
        bw.Write((byte)method);
        Span<byte> mid = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(mid, msgId);
        bw.Write(mid);

        var prevOptNum = 0;

        // "/sensors/temperature" becomes two Uri-Path options: "sensors" with delta 11, then
        // "temperature" with delta 0. Empty segments from leading, trailing or doubled slashes are
        // dropped.
        foreach (var segment in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            WriteOption(bw, UriPathOptionNumber - prevOptNum, Encoding.UTF8.GetBytes(segment));
            prevOptNum = UriPathOptionNumber;
        }

        // Content-Format is written only with a non-empty payload, after the path options, so
        // deltas stay ascending. Its delta is 12 - 11 = 1 after a path, or 12 when there are no
        // segments.
        if (contentFormat.HasValue && payload is { Length: > 0 })
        {
            WriteOption(bw, ContentFormatOptionNumber - prevOptNum, EncodeContentFormat(contentFormat.Value));
            prevOptNum = ContentFormatOptionNumber;
        }

        if (payload is { Length: > 0 })
        {
            bw.Write(PayloadMarker);
            bw.Write(payload);
        }

        return ms.ToArray();
    }

    private static byte[] EncodeContentFormat(int contentFormat)
    {
        // Values up to 255 take one byte, so JSON 50 is sent as 0x32 and text/plain 0 as a single
        // zero byte.
        if (contentFormat <= 0xFF) return [(byte)contentFormat];
        byte[] bytes = new byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(bytes, (ushort)contentFormat);
        return bytes;
    }

    private static void WriteOption(BinaryWriter bw, int delta, byte[] value)
    {
        var len = value.Length;
        // Deltas and lengths up to 12 fit in the nibble. Larger ones use nibble 13 plus a byte
        // holding the value minus 13, so a 20-byte segment writes nibble 13 and then 7.
        var dNibble = delta <= 12 ? delta : Extended1ByteNibble;
        var lNibble = len   <= 12 ? len   : Extended1ByteNibble;

        bw.Write((byte)((dNibble << 4) | lNibble));
        if (dNibble == Extended1ByteNibble) bw.Write((byte)(delta - Extended1ByteOffset));
        if (lNibble == Extended1ByteNibble) bw.Write((byte)(len - Extended1ByteOffset));
        bw.Write(value);
    }
}
