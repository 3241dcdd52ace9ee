// Stand-in for a gRPC server, used by the gRPC connector (041): HTTP/2 cleartext on 127.0.0.1, raw
// length-prefixed gRPC frames carrying JSON (no protobuf). Any service answers two methods:
//   Echo  (unary)            -> {service, method, echo: <request>, metadata: {x-* headers}}
//   Count (server streaming) -> request {"count":N,...} gives N frames {seq, of, echo}
// Any other method ends with grpc-status 12 (UNIMPLEMENTED).
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace Dalsavik.Stubs.GrpcEcho;

public sealed class GrpcEchoServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    public string Endpoint => _app.Urls.First().Replace("http://", "");

    private GrpcEchoServer(WebApplication app) => _app = app;

    public static async Task<GrpcEchoServer> StartAsync(int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(k => k.Listen(System.Net.IPAddress.Loopback, port, l => l.Protocols = HttpProtocols.Http2));
        var app = builder.Build();
        app.MapPost("/{service}/{method}", async (HttpContext c, string service, string method) =>
        {
            c.Response.ContentType = "application/grpc";
            var request = await ReadFrameAsync(c.Request.Body);
            var echo = JsonDocument.Parse(request.Length == 0 ? "{}" : Encoding.UTF8.GetString(request)).RootElement;
            var metadata = c.Request.Headers.Where(h => h.Key.StartsWith("x-")).ToDictionary(h => h.Key, h => h.Value.ToString());
            var status = "0";
            if (method == "Echo")
                await WriteFrameAsync(c, new { service, method, echo, metadata });
            else if (method == "Count")
            {
                var n = echo.TryGetProperty("count", out var cnt) ? cnt.GetInt32() : 1;
                for (var i = 1; i <= n; i++) await WriteFrameAsync(c, new { seq = i, of = n, echo });
            }
            else status = "12";
            c.Response.AppendTrailer("grpc-status", status);
            if (status != "0") c.Response.AppendTrailer("grpc-message", $"method {service}/{method} is not implemented");
        });
        await app.StartAsync();
        return new GrpcEchoServer(app);
    }

    private static async Task<byte[]> ReadFrameAsync(Stream body)
    {
        var header = new byte[5];
        if (await body.ReadAtLeastAsync(header, 5, throwOnEndOfStream: false) < 5) return [];
        // Byte 0, the gRPC compressed flag, is ignored: payloads are always read as uncompressed
        // JSON.
        var msg = new byte[BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(1))];
        await body.ReadExactlyAsync(msg);
        return msg;
    }

    private static async Task WriteFrameAsync(HttpContext c, object message)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message);
        var header = new byte[5];
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(1), (uint)bytes.Length);
        await c.Response.Body.WriteAsync(header);
        await c.Response.Body.WriteAsync(bytes);
        await c.Response.Body.FlushAsync();
    }

    public async ValueTask DisposeAsync() { await _app.StopAsync(); await _app.DisposeAsync(); }
}
