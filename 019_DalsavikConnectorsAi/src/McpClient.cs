/*
 * Speaks JSON-RPC 2.0 to an MCP server in one of two ways: by launching a child process and
 * exchanging one JSON message per line over its stdin and stdout, or by POSTing each message to a
 * URL and reading the reply from the response body. ConnectAsync must run first, because it starts
 * the process and a background stdout reader and then performs the initialize handshake. On stdio,
 * SendRequestAsync parks a completion source in _pending under a fresh id, and the reader loop
 * completes it when a matching line arrives.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dalsavik.Connectors.Ai;

/// <summary>
/// Lightweight MCP (Model Context Protocol) client. JSON-RPC 2.0 over stdio or SSE transport.
/// No external SDK dependency — sends/receives JSON directly.
/// </summary>
public sealed class McpClient : IAsyncDisposable
{
    public string? ServerName { get; private set; }
    public string? ServerVersion { get; private set; }

    private readonly string _transport;
    private readonly string _command;
    private readonly string _args;
    private readonly string _sseUrl;
    private readonly int _timeoutMs;
    /// <summary>
    /// This counter is incremented before use, so the first id handed out is 2; on stdio that is
    /// the initialize request.
    /// </summary>
    private int _nextId = 1;

    private Process? _process;
    private CancellationTokenSource? _readCts;
    private Task? _readTask;
    /// <summary>
    /// Holds the requests awaiting a reply on stdio, keyed by JSON-RPC id. SendRequestAsync adds
    /// them, and the reader loop, the timeout callback or DisposeAsync removes them, whichever
    /// comes first.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _pending = new();

    public McpClient(string transport, string command, string args, string sseUrl, int timeoutMs = 10_000)
    {
        _transport = transport;
        _command = command;
        _args = args;
        _sseUrl = sseUrl;
        // A zero or negative timeout falls back to 10 seconds, so 0 or -5 become 10000 ms. The
        // value bounds each stdio request and the HttpClient timeout.
        _timeoutMs = timeoutMs > 0 ? timeoutMs : 10_000;
    }

    /// <summary>Connect and initialize the MCP session.</summary>
    public async Task ConnectAsync(CancellationToken ct)
    {
        // Over HTTP the handshake is a single initialize POST. No initialized notification is sent
        // and no background reader is started.
        if (_transport == "sse")
        {
            if (string.IsNullOrWhiteSpace(_sseUrl))
                throw new InvalidOperationException("MCP SSE transport requires an SSE URL.");

            var initResult = await SendViaSseAsync(SerializeRequest("initialize", new
            {
                protocolVersion = "2024-11-05",
                capabilities = new { },
                clientInfo = new { name = "Dalsavik", version = "1.0" }
            }), ct);
            ApplyServerInfo(initResult);
            return;
        }

        // Stdio transport
        if (string.IsNullOrWhiteSpace(_command))
            throw new InvalidOperationException("MCP stdio transport requires a command.");

        var psi = new ProcessStartInfo
        {
            FileName = _command,
            Arguments = _args ?? "",
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8
        };

        _process = Process.Start(psi) ?? throw new InvalidOperationException($"Failed to start MCP server: {_command}");
        // Drain stderr continuously so server log output cannot fill the pipe and block the server.
        _process.BeginErrorReadLine();
        // The reader is linked to the caller's token and must be running before initialize is
        // written. Otherwise no line would complete the pending request and it would wait out the
        // timeout.
        _readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _readTask = Task.Run(() => ReadStdoutLoopAsync(_readCts.Token), _readCts.Token);

        // MCP lifecycle: send initialize request, then send initialized notification
        var result = await SendRequestAsync("initialize", new
        {
            protocolVersion = "2024-11-05",
            capabilities = new { },
            clientInfo = new { name = "Dalsavik", version = "1.0" }
        }, ct);
        ApplyServerInfo(result);
        await SendNotificationAsync("notifications/initialized", ct);
    }

    /// <summary>Call tools/list.</summary>
    public async Task<JsonElement> ListToolsAsync(CancellationToken ct)
        => await SendRequestAsync("tools/list", new { }, ct);

    /// <summary>Call tools/call with name and arguments.</summary>
    public async Task<JsonElement> CallToolAsync(string toolName, JsonElement? arguments, CancellationToken ct)
        => await SendRequestAsync("tools/call", new { name = toolName, arguments = arguments ?? JsonDocument.Parse("{}").RootElement }, ct);

    /// <summary>Call resources/read with a URI.</summary>
    public async Task<JsonElement> ReadResourceAsync(string uri, CancellationToken ct)
        => await SendRequestAsync("resources/read", new { uri }, ct);

    // ---- Request/response dispatch ----

    private async Task<JsonElement> SendRequestAsync(string method, object @params, CancellationToken ct)
    {
        if (_transport == "sse")
            return await SendViaSseAsync(SerializeRequest(method, @params), ct);

        // Ids are drawn atomically so that concurrent callers get distinct ids, which keeps the
        // id-to-request mapping in _pending unambiguous.
        var id = Interlocked.Increment(ref _nextId);
        var json = SerializeRequest(method, @params, id);
        // Continuations run asynchronously so that completing this source from the reader loop
        // does not run the caller's code inline on the reader's thread and stall stdout reading.
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = tcs;

        using var timeout = new CancellationTokenSource(_timeoutMs);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
        // If the caller's token or the per-request timeout fires, the entry is removed and the
        // task is cancelled, so the awaiting caller gets a TaskCanceledException. If the reply
        // already removed the entry, nothing happens.
        linked.Token.Register(() => { if (_pending.TryRemove(id, out var x)) x.TrySetCanceled(); });

        if (_process?.StandardInput == null)
            throw new InvalidOperationException("MCP process not started.");

        await _process.StandardInput.WriteLineAsync(json.AsMemory(), ct);
        await _process.StandardInput.FlushAsync();
        return await tcs.Task;
    }

    /// <summary>
    /// Without an explicit id, a new one is drawn; this is how the HTTP path numbers its requests.
    /// </summary>
    private string SerializeRequest(string method, object @params, int? id = null)
        => JsonSerializer.Serialize(new { jsonrpc = "2.0", id = id ?? Interlocked.Increment(ref _nextId), method, @params });

    private void ApplyServerInfo(JsonElement initResult)
    {
        // ServerName and ServerVersion stay unchanged when serverInfo is missing or not an object.
        // A missing name or version inside it becomes null.
        if (initResult.TryGetProperty("serverInfo", out var si) && si.ValueKind == JsonValueKind.Object)
        {
            ServerName = si.TryGetProperty("name", out var n) ? n.GetString() : null;
            ServerVersion = si.TryGetProperty("version", out var v) ? v.GetString() : null;
        }
    }

    private async Task SendNotificationAsync(string method, CancellationToken ct)
    {
        var payload = JsonSerializer.Serialize(new { jsonrpc = "2.0", method });
        if (_transport == "sse") return; // Notifications don't need a response
        if (_process?.StandardInput != null)
        {
            await _process.StandardInput.WriteLineAsync(payload.AsMemory(), ct);
            await _process.StandardInput.FlushAsync();
        }
    }

    private async Task<JsonElement> SendViaSseAsync(string payload, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_sseUrl))
            throw new InvalidOperationException("MCP SSE transport requires an SSE URL.");

        using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(_timeoutMs) };
        using var req = new HttpRequestMessage(HttpMethod.Post, _sseUrl)
        {
            Content = new StringContent(payload, Encoding.UTF8, "application/json")
        };

        using var resp = await http.SendAsync(req, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        // The error message keeps at most 500 characters of the body, so a 1200-character body
        // contributes only its first 500.
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"MCP server returned {(int)resp.StatusCode}: {body[..Math.Min(500, body.Length)]}");

        // The body is treated as one JSON-RPC response, and an error member becomes an
        // InvalidOperationException even on HTTP 200.
        var json = JsonDocument.Parse(body);
        if (json.RootElement.TryGetProperty("error", out var errProp))
        {
            var msg = errProp.TryGetProperty("message", out var m) ? m.GetString() : "Unknown MCP error";
            throw new InvalidOperationException($"MCP error: {msg}");
        }

        // Returns the result member, or the whole document when the server sent none.
        return json.RootElement.TryGetProperty("result", out var result) ? result : json.RootElement;
    }

    private static readonly ILogger _log = NullLogger.Instance;

    private async Task ReadStdoutLoopAsync(CancellationToken ct)
    {
        if (_process?.StandardOutput == null) return;

        while (!ct.IsCancellationRequested && !_process.HasExited)
        {
            string? line;
            try
            {
                line = await _process.StandardOutput.ReadLineAsync(ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            if (line == null) break;
            if (string.IsNullOrWhiteSpace(line)) continue;

            try
            {
                var doc = JsonDocument.Parse(line);
                // Lines without an id, such as server notifications, are parsed and dropped. An id
                // that is not a JSON number is looked up as 0.
                if (doc.RootElement.TryGetProperty("id", out var idProp))
                {
                    var id = idProp.ValueKind == JsonValueKind.Number ? idProp.GetInt32() : 0;
                    // Only the first reply for an id completes it; replies for ids already timed
                    // out or removed are ignored.
                    if (_pending.TryRemove(id, out var tcs))
                    {
                        if (doc.RootElement.TryGetProperty("error", out var errProp))
                        {
                            var msg = errProp.TryGetProperty("message", out var m) ? m.GetString() : "MCP error";
                            tcs.TrySetException(new InvalidOperationException($"MCP error: {msg}"));
                        }
                        else if (doc.RootElement.TryGetProperty("result", out var result))
                        {
                            // The element is cloned so it stays usable by the awaiting caller
                            // independently of the parsed document.
                            tcs.TrySetResult(result.Clone());
                        }
                        else
                        {
                            tcs.TrySetResult(doc.RootElement.Clone());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Unparseable lines are skipped so one bad line does not end the loop; with
                // NullLogger the message is discarded.
                _log.LogDebug(ex, "[McpClient] Malformed JSON line from MCP server — ignoring.");
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        _readCts?.Cancel();
        // Pending requests are cancelled first so no caller stays blocked once the reader has been
        // cancelled.
        foreach (var p in _pending)
            if (_pending.TryRemove(p.Key, out var tcs)) tcs.TrySetCanceled();

        if (_process is { HasExited: false })
        {
            try
            {
                // Closing stdin gives the server end-of-input as a chance to exit on its own;
                // after 3 seconds the whole process tree is killed.
                _process.StandardInput?.Close();
                if (!_process.WaitForExit(3000))
                    _process.Kill(entireProcessTree: true);
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "[McpClient] Process shutdown failed (best effort).");
            }
            _process.Dispose();
        }

        if (_readTask != null)
        {
            // Waits at most 2 seconds for the reader; a timeout or fault here is logged and
            // ignored.
            try { await _readTask.WaitAsync(TimeSpan.FromSeconds(2)); }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "[McpClient] Read task wait failed (best effort).");
            }
        }

        _readCts?.Dispose();
    }
}
