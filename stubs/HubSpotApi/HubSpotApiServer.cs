// Stand-in for the HubSpot CRM v3 objects API, used by the HubSpot connector (075).
// Keeps objects in memory: POST /crm/v3/objects/{type} stores the properties under a new id,
// PATCH /crm/v3/objects/{type}/{id} merges properties into a stored object (404 when unknown),
// GET /crm/v3/objects/contacts/{email}?idProperty=email finds a contact by its email property.
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Dalsavik.Stubs.HubSpotApi;

public sealed class HubSpotApiServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private int _next;
    public string BaseUrl { get; }
    /// <summary>Stored objects by id: object type and current properties.</summary>
    public ConcurrentDictionary<string, (string Type, Dictionary<string, JsonElement> Props)> Objects { get; } = new();

    private HubSpotApiServer(WebApplication app) { _app = app; BaseUrl = app.Urls.First(); }

    public static async Task<HubSpotApiServer> StartAsync(string accessToken = "hs-test-token", int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        HubSpotApiServer? self = null;
        app.Use(async (c, next) =>
        {
            if (c.Request.Headers.Authorization != $"Bearer {accessToken}")
            {
                c.Response.StatusCode = 401;
                await c.Response.WriteAsJsonAsync(new { status = "error", message = "Authentication credentials not found." });
                return;
            }
            await next();
        });
        // Replies carry only id and properties; HubSpot also returns createdAt, updatedAt and
        // archived.
        object Reply(string id) => new { id, properties = self!.Objects[id].Props };
        app.MapPost("/crm/v3/objects/{type}", async (string type, HttpContext c) =>
        {
            var body = await c.Request.ReadFromJsonAsync<JsonElement>();
            var props = body.GetProperty("properties").EnumerateObject().ToDictionary(p => p.Name, p => p.Value.Clone());
            var id = Interlocked.Increment(ref self!._next).ToString();
            self.Objects[id] = (type, props);
            return Results.Json(Reply(id), statusCode: 201);
        });
        app.MapMethods("/crm/v3/objects/{type}/{id}", new[] { "PATCH" }, async (string type, string id, HttpContext c) =>
        {
            if (!self!.Objects.TryGetValue(id, out var obj) || obj.Type != type)
                return Results.Json(new { status = "error", message = "resource not found" }, statusCode: 404);
            var body = await c.Request.ReadFromJsonAsync<JsonElement>();
            foreach (var p in body.GetProperty("properties").EnumerateObject()) obj.Props[p.Name] = p.Value.Clone();
            return Results.Json(Reply(id));
        });
        app.MapGet("/crm/v3/objects/contacts/{email}", (string email, HttpContext c) =>
        {
            var hit = self!.Objects.FirstOrDefault(o => o.Value.Type == "contacts"
                && o.Value.Props.TryGetValue("email", out var e) && e.GetString() == email);
            // Without idProperty=email this gives 404 rather than looking the path up as an object
            // id.
            return hit.Key is null || c.Request.Query["idProperty"] != "email"
                ? Results.Json(new { status = "error", message = "resource not found" }, statusCode: 404)
                : Results.Json(Reply(hit.Key));
        });
        await app.StartAsync();
        self = new HubSpotApiServer(app);
        return self;
    }

    public async ValueTask DisposeAsync() { await _app.StopAsync(); await _app.DisposeAsync(); }
}
