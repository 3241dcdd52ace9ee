// Stand-in for any HTTP/REST endpoint and an OAuth2 token endpoint, used by the HTTP connector (056).
// Echoes the request it got (method, path, query, headers, JSON body) and issues client-credentials tokens.
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Dalsavik.Stubs.HttpEcho;

public sealed class HttpEchoServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    public string BaseUrl { get; }

    private HttpEchoServer(WebApplication app) { _app = app; BaseUrl = app.Urls.First(); }

    public static async Task<HttpEchoServer> StartAsync(int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        app.MapPost("/oauth/token", async (HttpContext c) =>
        {
            var form = await c.Request.ReadFormAsync();
            // Any client id with any secret gets a token, built from both values; a real server
            // checks the secret.
            if (form["grant_type"] != "client_credentials" || string.IsNullOrEmpty(form["client_id"]))
                return Results.BadRequest(new { error = "invalid_request" });
            return Results.Json(new { access_token = $"tok-{form["client_id"]}-{form["client_secret"]}", token_type = "Bearer", expires_in = 3600 });
        });
        app.Map("/status/{code:int}", (int code) => Results.StatusCode(code));
        app.Map("/{**path}", async (HttpContext c) =>
        {
            var raw = await new StreamReader(c.Request.Body).ReadToEndAsync();
            object? body = null;
            if (raw.Length > 0) try { body = JsonDocument.Parse(raw).RootElement; } catch (JsonException) { body = raw; }
            return Results.Json(new
            {
                method = c.Request.Method,
                path = c.Request.Path.Value,
                query = c.Request.Query.ToDictionary(q => q.Key, q => q.Value.ToString()),
                headers = c.Request.Headers.ToDictionary(h => h.Key.ToLowerInvariant(), h => h.Value.ToString()),
                body,
            });
        });
        await app.StartAsync();
        return new HttpEchoServer(app);
    }

    public async ValueTask DisposeAsync() { await _app.StopAsync(); await _app.DisposeAsync(); }
}
