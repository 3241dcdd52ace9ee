// Stand-in for Microsoft Entra ID's client-credentials token endpoint
// (POST /{tenant}/oauth2/v2.0/token) and the Microsoft Graph mail API used by the Outlook
// connector (026): POST /v1.0/users/{u}/sendMail, GET /v1.0/users/{u}/mailFolders/{f}/messages
// ($top, $filter "isRead eq false"), PATCH /v1.0/users/{u}/messages/{id}.
// Mail lives in memory: sendMail files the message in each recipient's inbox; only tokens this
// server issued for the configured client id/secret are accepted.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Dalsavik.Stubs.GraphMail;

public sealed class GraphMailServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly ConcurrentDictionary<string, byte> _tokens = new();
    /// <summary>Messages by mailbox address (lower case), oldest first.</summary>
    public ConcurrentDictionary<string, List<JsonObject>> Inboxes { get; } = new();
    public string BaseUrl { get; }

    private GraphMailServer(WebApplication app) { _app = app; BaseUrl = app.Urls.First(); }

    public static async Task<GraphMailServer> StartAsync(string clientId, string clientSecret, int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        GraphMailServer? self = null;

        app.MapPost("/{tenant}/oauth2/v2.0/token", async (HttpContext c) =>
        {
            var form = await c.Request.ReadFormAsync();
            if (form["grant_type"] != "client_credentials" || form["client_id"] != clientId || form["client_secret"] != clientSecret)
                return Results.Json(new { error = "invalid_client" }, statusCode: 401);
            var token = Guid.NewGuid().ToString("N");
            self!._tokens[token] = 0;
            return Results.Json(new { token_type = "Bearer", expires_in = 3600, access_token = token });
        });

        app.Use(async (c, next) =>
        {
            var auth = c.Request.Headers.Authorization.ToString();
            if (c.Request.Path.StartsWithSegments("/v1.0") && !(auth.StartsWith("Bearer ") && self!._tokens.ContainsKey(auth[7..])))
            { c.Response.StatusCode = 401; return; }
            await next();
        });

        app.MapPost("/v1.0/users/{user}/sendMail", async (string user, HttpContext c) =>
        {
            var message = (await JsonNode.ParseAsync(c.Request.Body))!["message"]!.AsObject();
            // Only toRecipients get a copy: cc and bcc receive nothing, and no copy is filed in
            // the sender's Sent Items, unlike Graph.
            foreach (var to in message["toRecipients"]!.AsArray())
            {
                var copy = message.DeepClone().AsObject();
                copy["id"] = Guid.NewGuid().ToString("N");
                copy["from"] = new JsonObject { ["emailAddress"] = new JsonObject { ["address"] = user } };
                copy["receivedDateTime"] = DateTimeOffset.UtcNow.ToString("O");
                copy["isRead"] = false;
                // Graph reports body content types in lower case ("text", "html").
                if (copy["body"]?["contentType"] is JsonNode ct) copy["body"]!["contentType"] = ct.GetValue<string>().ToLowerInvariant();
                var box = self!.Inboxes.GetOrAdd(to!["emailAddress"]!["address"]!.GetValue<string>().ToLowerInvariant(), _ => []);
                lock (box) box.Add(copy);
            }
            return Results.Accepted();
        });

        app.MapGet("/v1.0/users/{user}/mailFolders/{folder}/messages", (string user, HttpContext c) =>
        {
            // The folder segment is ignored, so every folder reads the same inbox.
            var box = self!.Inboxes.GetOrAdd(user.ToLowerInvariant(), _ => []);
            var top = int.TryParse(c.Request.Query["$top"], out var t) ? t : 10;
            var unreadOnly = c.Request.Query["$filter"].ToString().Contains("isRead eq false");
            JsonNode?[] page;
            lock (box)
                page = box.AsEnumerable().Reverse().Where(m => !unreadOnly || !m["isRead"]!.GetValue<bool>())
                    .Take(top).Select(m => m.DeepClone()).ToArray();
            return Results.Json(new JsonObject { ["value"] = new JsonArray(page) });
        });

        app.MapMethods("/v1.0/users/{user}/messages/{id}", ["PATCH"], async (string user, string id, HttpContext c) =>
        {
            var patch = (await JsonNode.ParseAsync(c.Request.Body))!.AsObject();
            var box = self!.Inboxes.GetOrAdd(user.ToLowerInvariant(), _ => []);
            lock (box)
            {
                var m = box.FirstOrDefault(x => x["id"]!.GetValue<string>() == id);
                if (m is null) return Results.NotFound();
                foreach (var (k, v) in patch.ToList()) m[k] = v?.DeepClone();
                return Results.Json(m.DeepClone());
            }
        });

        await app.StartAsync();
        self = new GraphMailServer(app);
        return self;
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
