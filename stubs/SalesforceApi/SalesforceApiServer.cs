// Stand-in for the Salesforce REST API (sObject create and update), used by the Salesforce connector (035).
// Keeps records in memory: POST .../sobjects/{Type}/ stores the JSON fields under a new id,
// PATCH .../sobjects/{Type}/{Id} merges fields into a stored record (204) or answers 404.
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Dalsavik.Stubs.SalesforceApi;

public sealed class SalesforceApiServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private int _next;
    public string BaseUrl { get; }
    public string AccessToken { get; }
    /// <summary>Stored records by id: object type plus the fields last written.</summary>
    public ConcurrentDictionary<string, (string Type, Dictionary<string, JsonElement> Fields)> Records { get; } = new();

    private SalesforceApiServer(WebApplication app, string token) { _app = app; AccessToken = token; BaseUrl = app.Urls.First(); }

    public static async Task<SalesforceApiServer> StartAsync(string accessToken = "sf-test-token", int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        SalesforceApiServer? self = null;
        app.Use(async (c, next) =>
        {
            if (c.Request.Headers.Authorization != $"Bearer {accessToken}")
            {
                c.Response.StatusCode = 401;
                await c.Response.WriteAsJsonAsync(new[] { new { errorCode = "INVALID_SESSION_ID", message = "Session expired or invalid" } });
                return;
            }
            await next();
        });
        // Any API version in the path is accepted.
        app.MapPost("/services/data/{ver}/sobjects/{type}/", async (string type, HttpContext c) =>
        {
            var fields = await c.Request.ReadFromJsonAsync<Dictionary<string, JsonElement>>() ?? new();
            // Any field name is accepted, and Lead is the only type with required fields; real
            // Salesforce rejects unknown fields with INVALID_FIELD.
            if (type == "Lead" && (!fields.ContainsKey("LastName") || !fields.ContainsKey("Company")))
                return Results.BadRequest(new[] { new { errorCode = "REQUIRED_FIELD_MISSING", message = "Required fields are missing: [LastName, Company]" } });
            var prefix = type switch { "Lead" => "00Q", "Case" => "500", _ => "a00" };
            var id = $"{prefix}{Interlocked.Increment(ref self!._next):D15}";
            self.Records[id] = (type, fields);
            return Results.Json(new { id, success = true, errors = Array.Empty<object>() }, statusCode: 201);
        });
        app.MapMethods("/services/data/{ver}/sobjects/{type}/{id}", new[] { "PATCH" }, async (string type, string id, HttpContext c) =>
        {
            if (!self!.Records.TryGetValue(id, out var rec) || rec.Type != type)
                return Results.NotFound(new[] { new { errorCode = "NOT_FOUND", message = "The requested resource does not exist" } });
            var fields = await c.Request.ReadFromJsonAsync<Dictionary<string, JsonElement>>() ?? new();
            foreach (var kv in fields) rec.Fields[kv.Key] = kv.Value;
            return Results.NoContent();
        });
        await app.StartAsync();
        self = new SalesforceApiServer(app, accessToken);
        return self;
    }

    public async ValueTask DisposeAsync() { await _app.StopAsync(); await _app.DisposeAsync(); }
}
