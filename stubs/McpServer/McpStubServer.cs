// Stand-in for an MCP (Model Context Protocol) server over HTTP POST JSON-RPC, as called by
// Dalsavik.Connector.Ai with mcpTransport "sse": initialize, tools/list, tools/call and
// resources/read. Tools: add (a + b) and upper (text in capitals); resources are the texts the
// caller puts in Resources. Kestrel on 127.0.0.1.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Stubs.McpServer;

public sealed class McpStubServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    public ConcurrentDictionary<string, string> Resources { get; } = new();
    /// <summary>Methods received, in order.</summary>
    public ConcurrentQueue<string> Calls { get; } = new();
    public string Url { get; private set; } = "";

    private McpStubServer(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        _app = builder.Build();
        _app.MapPost("/mcp", async (HttpContext c) =>
        {
            var req = (await JsonNode.ParseAsync(c.Request.Body))!;
            var method = (string)req["method"]!;
            Calls.Enqueue(method);
            JsonNode? result; string? error = null;
            try { result = Handle(method, req["params"]); }
            catch (Exception ex) { result = null; error = ex.Message; }
            var resp = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = req["id"]?.DeepClone() };
            // Every failure, including an unknown method, is answered with code -32602. In
            // JSON-RPC, -32601 is the code for a method that does not exist.
            if (error is null) resp["result"] = result;
            else resp["error"] = new JsonObject { ["code"] = -32602, ["message"] = error };
            return Results.Text(resp.ToJsonString(), "application/json");
        });
    }

    private static JsonObject Schema(params string[] props) => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject(props.Select(p => KeyValuePair.Create(p, (JsonNode?)new JsonObject { ["type"] = p == "text" ? "string" : "number" }))),
        ["required"] = new JsonArray(props.Select(p => (JsonNode?)p).ToArray())
    };

    private static JsonObject Text(string text) => new() { ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }), ["isError"] = false };

    private JsonNode Handle(string method, JsonNode? p) => method switch
    {
        "initialize" => new JsonObject
        {
            ["protocolVersion"] = "2024-11-05", ["capabilities"] = new JsonObject { ["tools"] = new JsonObject(), ["resources"] = new JsonObject() },
            ["serverInfo"] = new JsonObject { ["name"] = "stub-mcp", ["version"] = "0.1" }
        },
        "tools/list" => new JsonObject
        {
            ["tools"] = new JsonArray(
                new JsonObject { ["name"] = "add", ["description"] = "Adds two numbers a and b.", ["inputSchema"] = Schema("a", "b") },
                new JsonObject { ["name"] = "upper", ["description"] = "Returns the text in capitals.", ["inputSchema"] = Schema("text") })
        },
        "tools/call" => (string?)p?["name"] switch
        {
            "add" => Text(((double)p!["arguments"]!["a"]! + (double)p["arguments"]!["b"]!).ToString(CultureInfo.InvariantCulture)),
            "upper" => Text(((string)p!["arguments"]!["text"]!).ToUpperInvariant()),
            var other => throw new InvalidOperationException($"Unknown tool: {other}")
        },
        "resources/read" => Resources.TryGetValue((string)p!["uri"]!, out var text)
            ? new JsonObject { ["contents"] = new JsonArray(new JsonObject { ["uri"] = (string)p["uri"]!, ["mimeType"] = "text/plain", ["text"] = text }) }
            : throw new InvalidOperationException($"Resource not found: {p["uri"]}"),
        _ => throw new InvalidOperationException($"Method not found: {method}")
    };

    /// <summary>Starts the server on 127.0.0.1 at <paramref name="port"/> (a free one for 0); Url is the JSON-RPC endpoint.</summary>
    public static async Task<McpStubServer> StartAsync(int port = 0)
    {
        var s = new McpStubServer(port);
        await s._app.StartAsync();
        s.Url = s._app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/mcp";
        return s;
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
