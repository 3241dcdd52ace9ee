// Stand-in for the issue-creating endpoints of Jira Cloud (POST /rest/api/3/issue), GitHub
// (POST /repos/{owner}/{repo}/issues), Azure DevOps (POST /{org}/{project}/_apis/wit/workitems/${type})
// and Zendesk (POST /api/v2/tickets.json), used by the Ticketing connector (087).
// Each created item is numbered per service and kept with the JSON body it was created from.
// The secret must match Token: Basic user:Token (Jira, Zendesk), Basic :Token (Azure DevOps), Bearer Token (GitHub).
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Dalsavik.Stubs.TicketingApi;

public sealed class TicketingApiServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly ConcurrentDictionary<string, int> _counters = new();
    public string BaseUrl { get; }
    public string Token { get; }
    /// <summary>Created items: (service, number, request body).</summary>
    public ConcurrentQueue<(string Service, int Number, JsonElement Body)> Created { get; } = new();

    private TicketingApiServer(WebApplication app, string token) { _app = app; Token = token; BaseUrl = app.Urls.First(); }

    private static bool Authorized(HttpRequest r, string token)
    {
        var h = r.Headers.Authorization.ToString();
        if (h == $"Bearer {token}") return true;
        if (!h.StartsWith("Basic ")) return false;
        var plain = Encoding.UTF8.GetString(Convert.FromBase64String(h[6..]));
        // Any user name passes as long as the token follows the colon, whereas Jira and Zendesk
        // also check the user.
        return plain.EndsWith(":" + token);
    }

    public static async Task<TicketingApiServer> StartAsync(string token = "tk-test", int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        TicketingApiServer? self = null;
        app.Use(async (c, next) =>
        {
            if (!Authorized(c.Request, token)) { c.Response.StatusCode = 401; await c.Response.WriteAsJsonAsync(new { message = "Bad credentials" }); return; }
            await next();
        });
        async Task<(int N, JsonElement Body)> Store(HttpContext c, string service)
        {
            var body = await c.Request.ReadFromJsonAsync<JsonElement>();
            // Numbers run per service, not per Jira project or GitHub repository as on the real
            // services. Two projects therefore share one sequence, giving A-1 and then B-2.
            var n = self!._counters.AddOrUpdate(service, 1, (_, v) => v + 1);
            self.Created.Enqueue((service, n, body));
            return (n, body);
        }
        app.MapPost("/rest/api/3/issue", async (HttpContext c) =>
        {
            var (n, body) = await Store(c, "jira");
            var key = $"{body.GetProperty("fields").GetProperty("project").GetProperty("key").GetString()}-{n}";
            return Results.Json(new { id = (10000 + n).ToString(), key, self = $"{self!.BaseUrl}/rest/api/3/issue/{10000 + n}" }, statusCode: 201);
        });
        app.MapPost("/repos/{owner}/{repo}/issues", async (string owner, string repo, HttpContext c) =>
        {
            var (n, body) = await Store(c, "github");
            return Results.Json(new { number = n, title = body.GetProperty("title").GetString(), state = "open",
                html_url = $"{self!.BaseUrl}/{owner}/{repo}/issues/{n}" }, statusCode: 201);
        });
        app.MapPost("/{org}/{project}/_apis/wit/workitems/{type}", async (string org, string project, string type, HttpContext c) =>
        {
            if (!type.StartsWith('$') || c.Request.ContentType?.StartsWith("application/json-patch+json") != true) return Results.BadRequest();
            var (n, body) = await Store(c, "azuredevops");
            var fields = body.EnumerateArray().ToDictionary(op => op.GetProperty("path").GetString()!.Replace("/fields/", ""), op => op.GetProperty("value").GetString());
            fields["System.WorkItemType"] = type[1..];
            return Results.Json(new { id = n, fields, _links = new { html = new { href = $"{self!.BaseUrl}/{org}/{project}/_workitems/edit/{n}" } } });
        });
        app.MapPost("/api/v2/tickets.json", async (HttpContext c) =>
        {
            var (n, body) = await Store(c, "zendesk");
            var t = body.GetProperty("ticket");
            return Results.Json(new { ticket = new { id = n, subject = t.GetProperty("subject").GetString(), priority = t.GetProperty("priority").GetString(), status = "new" } }, statusCode: 201);
        });
        await app.StartAsync();
        self = new TicketingApiServer(app, token);
        return self;
    }

    public async ValueTask DisposeAsync() { await _app.StopAsync(); await _app.DisposeAsync(); }
}
