// Stand-in for The Things Stack application server HTTP API, used by the LoRaWAN connector (057):
// POST /api/v3/as/applications/{app}/devices/{dev}/down/push queues the downlinks of the body for that
// device (Bearer API key checked), GET /api/v3/as/applications/{app}/devices/{dev}/down lists the queue.
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Dalsavik.Stubs.TtnLoRaWan;

public sealed class TtnApplicationServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly ConcurrentDictionary<string, List<JsonElement>> _queues = new();
    public string BaseUrl => _app.Urls.First();

    private TtnApplicationServer(string apiKey, int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        _app = builder.Build();
        _app.Use(async (c, next) =>
        {
            if (c.Request.Headers.Authorization != $"Bearer {apiKey}") { c.Response.StatusCode = 401; await c.Response.WriteAsJsonAsync(new { code = 16, message = "unauthenticated" }); return; }
            await next(c);
        });
        _app.MapPost("/api/v3/as/applications/{app}/devices/{dev}/down/push", (string app, string dev, JsonElement body) =>
        {
            if (!body.TryGetProperty("downlinks", out var downlinks) || downlinks.ValueKind != JsonValueKind.Array)
                return Results.BadRequest(new { code = 3, message = "downlinks required" });
            // Any application and device id gets a queue, whereas The Things Stack answers not
            // found for a device it does not know.
            var q = _queues.GetOrAdd($"{app}/{dev}", _ => new());
            lock (q) q.AddRange(downlinks.EnumerateArray().Select(d => d.Clone()));
            return Results.Json(new { });
        });
        _app.MapGet("/api/v3/as/applications/{app}/devices/{dev}/down", (string app, string dev) =>
            Results.Json(new { downlinks = Queue(app, dev) }));
    }

    /// <summary>The downlinks queued for a device, oldest first.</summary>
    public IReadOnlyList<JsonElement> Queue(string app, string dev)
    {
        if (!_queues.TryGetValue($"{app}/{dev}", out var q)) return [];
        lock (q) return q.ToList();
    }

    public static async Task<TtnApplicationServer> StartAsync(string apiKey, int port = 0)
    {
        var s = new TtnApplicationServer(apiKey, port);
        await s._app.StartAsync();
        return s;
    }

    public async ValueTask DisposeAsync() { await _app.StopAsync(); await _app.DisposeAsync(); }
}
