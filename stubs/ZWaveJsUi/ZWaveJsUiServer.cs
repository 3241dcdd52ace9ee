// Stand-in for the Z-Wave JS UI REST API used by the Z-Wave connector (059): a node table kept in
// memory; GET /api/nodes, GET /api/nodes/{id}, POST /api/nodes/{id}/values (the written value shows
// up in later GETs), GET /api/settings (the hub's version) and POST /api/controller/inclusion (turns
// inclusion on). With an API key set, requests must carry it as a Bearer token.
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Dalsavik.Stubs.ZWaveJsUi;

public sealed class ZWaveJsUiServer : IAsyncDisposable
{
    public sealed class ZNode
    {
        public int Id { get; init; }
        public string Name { get; init; } = "";
        public string Status { get; set; } = "Alive";
        public ConcurrentDictionary<string, JsonElement> Values { get; } = new();
    }

    private readonly WebApplication _app;
    public ConcurrentDictionary<int, ZNode> Nodes { get; } = new();
    public string BaseUrl => _app.Urls.First();
    public string Version { get; set; } = typeof(ZWaveJsUiServer).Assembly.GetName().Version!.ToString(3);
    public bool InclusionActive { get; private set; }

    private ZWaveJsUiServer(string? apiKey, int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        _app = builder.Build();
        _app.Use(async (c, next) =>
        {
            if (apiKey is not null && c.Request.Headers.Authorization != $"Bearer {apiKey}") { c.Response.StatusCode = 401; return; }
            await next(c);
        });
        _app.MapGet("/api/nodes", () => Nodes.Values.OrderBy(n => n.Id).Select(View));
        _app.MapGet("/api/nodes/{id:int}", (int id) => Nodes.TryGetValue(id, out var n) ? Results.Json(View(n)) : Results.NotFound());
        _app.MapPost("/api/nodes/{id:int}/values", (int id, JsonElement body) =>
        {
            if (!Nodes.TryGetValue(id, out var n)) return Results.NotFound();
            var key = $"{body.GetProperty("commandClass")}-{body.GetProperty("endpoint")}-{body.GetProperty("property")}";
            n.Values[key] = body.GetProperty("value").Clone();
            return Results.Json(new { success = true, valueId = key });
        });
        _app.MapGet("/api/settings", () => new { version = Version, inclusionActive = InclusionActive });
        _app.MapPost("/api/controller/inclusion", () => { InclusionActive = true; return new { success = true, inclusionActive = InclusionActive }; });
    }

    private static object View(ZNode n) => new { id = n.Id, name = n.Name, status = n.Status, values = n.Values };

    public static async Task<ZWaveJsUiServer> StartAsync(string? apiKey = null, int port = 0)
    {
        var s = new ZWaveJsUiServer(apiKey, port);
        await s._app.StartAsync();
        return s;
    }

    public async ValueTask DisposeAsync() { await _app.StopAsync(); await _app.DisposeAsync(); }
}
