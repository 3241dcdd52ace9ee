// Stand-in for the Grafana HTTP API paths that Dalsavik.Connector.Grafana calls: dashboards
// (POST /api/dashboards/db, GET /api/dashboards/uid/{uid}), snapshots, annotations, a Prometheus
// style text push endpoint, and /api/ds/query answered from the samples pushed to it. Everything is
// kept in memory; Kestrel on 127.0.0.1.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Stubs.Grafana;

public sealed record MetricPoint(string Name, Dictionary<string, string> Labels, double Value, long TimestampMs);

public sealed class GrafanaStubServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private int _seq;

    public ConcurrentDictionary<string, JsonObject> Dashboards { get; } = new();
    public ConcurrentDictionary<string, JsonObject> Snapshots { get; } = new();
    public ConcurrentQueue<JsonObject> Annotations { get; } = new();
    public ConcurrentQueue<MetricPoint> Points { get; } = new();
    /// <summary>The one data source /api/ds/query knows; it reads the pushed points.</summary>
    public const string DatasourceUid = "stub-prom";
    public string BaseUrl { get; private set; } = "";

    private GrafanaStubServer(string apiKey, int port, string pathBase)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        _app = builder.Build();
        if (pathBase != "")
        {
            // Served from a sub path, as Grafana behind a proxy with serve_from_sub_path: other paths are not found.
            _app.UsePathBase(pathBase);
            _app.Use(async (c, next) => { if (c.Request.PathBase != pathBase) c.Response.StatusCode = 404; else await next(); });
            _app.UseRouting();
        }
        _app.Use(async (c, next) =>
        {
            if (c.Request.Headers.Authorization.ToString() != "Bearer " + apiKey)
            {
                c.Response.StatusCode = 401;
                await c.Response.WriteAsJsonAsync(new { message = "Invalid API key" });
                return;
            }
            await next();
        });
        static async Task<JsonObject> Body(HttpContext c) => (await JsonNode.ParseAsync(c.Request.Body))!.AsObject();

        _app.MapPost("/api/dashboards/db", async (HttpContext c) =>
        {
            var body = await Body(c);
            var dash = body["dashboard"]!.AsObject().DeepClone().AsObject();
            var uid = (string?)dash["uid"] ?? $"d{Interlocked.Increment(ref _seq)}";
            var overwrite = (bool?)body["overwrite"] ?? false;
            if (Dashboards.TryGetValue(uid, out var old) && !overwrite)
                return Results.Json(new { message = "A dashboard with the same uid already exists", status = "name-exists" }, statusCode: 412);
            var version = old is null ? 1 : (int)old["version"]! + 1;
            dash["uid"] = uid; dash["version"] = version; dash["id"] ??= Interlocked.Increment(ref _seq);
            Dashboards[uid] = dash;
            var slug = Regex.Replace(((string?)dash["title"] ?? uid).ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
            return Results.Json(new { id = (int)dash["id"]!, uid, url = $"/d/{uid}/{slug}", status = "success", version, slug });
        });
        _app.MapGet("/api/dashboards/uid/{uid}", (string uid) => Dashboards.TryGetValue(uid, out var d)
            ? Results.Json(new { dashboard = d, meta = new { slug = (string?)d["title"], folderId = 0 } })
            : Results.Json(new { message = "Dashboard not found" }, statusCode: 404));
        _app.MapPost("/api/snapshots", async (HttpContext c) =>
        {
            var body = await Body(c);
            var key = $"snap{Interlocked.Increment(ref _seq)}";
            Snapshots[key] = body;
            return Results.Json(new { key, deleteKey = "del-" + key, url = $"{BaseUrl}/dashboard/snapshot/{key}", id = _seq });
        });
        _app.MapPost("/api/annotations", async (HttpContext c) =>
        {
            var body = await Body(c);
            var id = Interlocked.Increment(ref _seq);
            body["id"] = id;
            Annotations.Enqueue(body);
            return Results.Json(new { message = "Annotation added", id });
        });
        _app.MapPost("/api/v1/push", async (HttpContext c) =>
        {
            using var reader = new StreamReader(c.Request.Body);
            foreach (var line in (await reader.ReadToEndAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                var m = Regex.Match(line, @"^([a-zA-Z_:][\w:]*)(\{(.*)\})?\s+(\S+)(\s+(\d+))?$");
                if (!m.Success || !double.TryParse(m.Groups[4].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                    return Results.Text($"bad line: {line}", statusCode: 400);
                Points.Enqueue(new MetricPoint(m.Groups[1].Value, ParseLabels(m.Groups[3].Value), v,
                    m.Groups[6].Success ? long.Parse(m.Groups[6].Value) : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
            }
            return Results.NoContent();
        });
        _app.MapPost("/api/ds/query", async (HttpContext c) =>
        {
            var results = new JsonObject();
            foreach (var q in (await Body(c))["queries"]!.AsArray())
            {
                if ((string?)q!["datasource"]?["uid"] != DatasourceUid)
                    return Results.Json(new { message = "Data source not found" }, statusCode: 404);
                // expr is a metric name with an optional {label="value",...} selector.
                var sel = Regex.Match((string?)q["expr"] ?? "", @"^([\w:]+)(\{(.*)\})?$");
                var want = ParseLabels(sel.Groups[3].Value);
                var pts = Points.Where(p => p.Name == sel.Groups[1].Value && want.All(w => p.Labels.GetValueOrDefault(w.Key) == w.Value))
                    .OrderBy(p => p.TimestampMs).ToList();
                results[(string?)q["refId"] ?? "A"] = new JsonObject
                {
                    ["status"] = 200,
                    ["frames"] = new JsonArray(new JsonObject
                    {
                        ["schema"] = new JsonObject { ["name"] = sel.Groups[1].Value, ["fields"] = new JsonArray(
                            new JsonObject { ["name"] = "Time", ["type"] = "time" }, new JsonObject { ["name"] = "Value", ["type"] = "number" }) },
                        ["data"] = new JsonObject { ["values"] = new JsonArray(
                            new JsonArray(pts.Select(p => (JsonNode?)p.TimestampMs).ToArray()), new JsonArray(pts.Select(p => (JsonNode?)p.Value).ToArray())) }
                    })
                };
            }
            return Results.Json(new { results });
        });
    }

    private static Dictionary<string, string> ParseLabels(string text) =>
        Regex.Matches(text, @"(\w+)=""([^""]*)""").ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);

    /// <summary>Starts the server on 127.0.0.1 at <paramref name="port"/> (a free one for 0), under <paramref name="pathBase"/> if given; calls must carry "Bearer {apiKey}".</summary>
    public static async Task<GrafanaStubServer> StartAsync(string apiKey, int port = 0, string pathBase = "")
    {
        var s = new GrafanaStubServer(apiKey, port, pathBase);
        await s._app.StartAsync();
        s.BaseUrl = s._app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return s;
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
