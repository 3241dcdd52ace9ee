/*
 * Wraps one ClientWebSocket for a single connect, send or receive, close session, plus static
 * helpers for parsing header JSON and matching a regex filter. Both executors create one instance
 * per run, call ConnectAsync first, then SendTextAsync and ReceiveTextAsync, then CloseAsync, and
 * let await using call DisposeAsync. ReceiveTextAsync returns null when the server sends a Close
 * frame, and callers treat that as the end of the stream.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dalsavik.Connector.WebSocket;

/// <summary>Wraps ClientWebSocket with convenience send/receive/close helpers.</summary>
internal sealed class WebSocketConnection : IAsyncDisposable
{
    /// <summary>
    /// A ClientWebSocket can connect only once, so every run needs a fresh WebSocketConnection.
    /// </summary>
    private readonly ClientWebSocket _ws = new();

    public WebSocketState State => _ws.State;

    public Task ConnectAsync(string url, IReadOnlyDictionary<string, string> headers, CancellationToken ct)
    {
        // Headers go on the handshake request, so they must be set on Options before ConnectAsync
        // runs.
        foreach (var (n, v) in headers)
            _ws.Options.SetRequestHeader(n, v);
        // A malformed url makes new Uri throw here, and the executors catch that as a connect
        // failure.
        return _ws.ConnectAsync(new Uri(url), ct);
    }

    public Task SendTextAsync(string text, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        // The whole text is sent as one frame with endOfMessage true.
        return _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct);
    }

    public async Task<string?> ReceiveTextAsync(CancellationToken ct)
    {
        // Assemble the full text message across multiple frames, but STOP the
        // moment we hit EndOfMessage — otherwise the next message would be
        // mixed into this one.
        //
        // Rent a 16 KB receive chunk from ArrayPool and collect the frames
        // in a MemoryStream.
        using var ms = new MemoryStream();
        var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(16384);
        try
        {
            WebSocketReceiveResult result;
            do
            {
                result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                // Any partial data already buffered for this message is dropped when a Close frame
                // arrives.
                if (result.MessageType == WebSocketMessageType.Close) return null;
                ms.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            // The bytes from all frames are decoded only once at the end, because a frame boundary
            // can split a multi-byte UTF-8 character.
            return Encoding.UTF8.GetString(ms.ToArray());
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    public async Task CloseAsync()
    {
        // A close handshake is only possible from these two states. A socket that is Closed,
        // Aborted or never connected is left alone.
        if (_ws.State is not (WebSocketState.Open or WebSocketState.CloseReceived)) return;
        try
        {
            // The 3 second cap stops an unresponsive server from delaying the step's result.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", cts.Token);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "[WebSocketConnection] Close failed (best effort).");
        }
    }

    public ValueTask DisposeAsync()
    {
        _ws.Dispose();
        return ValueTask.CompletedTask;
    }

    private static readonly ILogger _log = NullLogger.Instance;

    // ── Shared parsing helpers ────────────────────────────────────────────

    internal static (IReadOnlyDictionary<string, string>? Headers, string? Error) ParseHeaders(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return (new Dictionary<string, string>(), null);
        try
        {
            // Values must be JSON strings. Numbers or nested objects raise JsonException and
            // produce the error tuple. A JSON literal null deserialises to null and becomes an
            // empty dictionary.
            var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(
                json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return (parsed ?? new Dictionary<string, string>(), null);
        }
        catch (JsonException)
        {
            return (null, "Headers JSON is invalid. Please provide a valid JSON object.");
        }
    }

    internal static bool PassesFilter(string text, string pattern)
    {
        // A blank pattern accepts every message.
        if (string.IsNullOrWhiteSpace(pattern)) return true;
        try
        {
            // Singleline lets '.' match newlines inside multi-line payloads. An invalid pattern or
            // a match that runs longer than 100 ms throws, and the catch below turns that into
            // false, so the message is dropped.
            return Regex.IsMatch(text, pattern, RegexOptions.Singleline | RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(100));
        }
        catch (Exception ex)
        {
            _log.LogDebug(
                ex, "[WebSocketConnection] Regex filter '{Pattern}' invalid — message rejected.", pattern);
            return false;
        }
    }
}
