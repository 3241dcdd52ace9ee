// Stand-in for a ServiceNow instance as the ServiceNow connector (044) calls it: the OAuth
// password grant (POST /oauth_token.do), the Table API for incident and change_request
// (POST /api/now/table/{table}, PATCH /api/now/table/{table}/{sys_id},
// GET /api/now/table/{table}?sysparm_query=a=1^b=2&sysparm_limit=N) and
// POST /api/now/attachment/file?table_name&table_sys_id&file_name.
// Records live in memory with generated sys_id and number (INC0010001, CHG0030001); work_notes
// are kept as a journal. Only bearer tokens issued here for the configured account are accepted.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Dalsavik.Stubs.ServiceNowApi;

public sealed class ServiceNowServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly ConcurrentDictionary<string, byte> _tokens = new();
    private int _seq;
    /// <summary>Records by table name, then sys_id.</summary>
    public ConcurrentDictionary<string, ConcurrentDictionary<string, JsonObject>> Tables { get; } = new();
    /// <summary>Work notes added to each record, by sys_id.</summary>
    public ConcurrentDictionary<string, List<string>> WorkNotes { get; } = new();
    /// <summary>Uploaded attachments: (table, record sys_id, file name, content type, bytes).</summary>
    public ConcurrentBag<(string Table, string SysId, string FileName, string ContentType, byte[] Content)> Attachments { get; } = new();
    public string BaseUrl { get; }

    private ServiceNowServer(WebApplication app) { _app = app; BaseUrl = app.Urls.First(); }

    public static async Task<ServiceNowServer> StartAsync(string clientId, string clientSecret, string username, string password, int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        ServiceNowServer? self = null;

        app.MapPost("/oauth_token.do", async (HttpContext c) =>
        {
            var f = await c.Request.ReadFormAsync();
            if (f["grant_type"] != "password" || f["client_id"] != clientId || f["client_secret"] != clientSecret
                || f["username"] != username || f["password"] != password)
                return Results.Json(new { error = "access_denied", error_description = "access_denied" }, statusCode: 401);
            var token = Guid.NewGuid().ToString("N");
            self!._tokens[token] = 0;
            // Issued tokens never expire in this stub, although expires_in says 1799 seconds as a
            // real instance's would.
            return Results.Json(new { access_token = token, refresh_token = Guid.NewGuid().ToString("N"), scope = "useraccount", token_type = "Bearer", expires_in = 1799 });
        });

        app.Use(async (c, next) =>
        {
            var auth = c.Request.Headers.Authorization.ToString();
            if (c.Request.Path.StartsWithSegments("/api") && !(auth.StartsWith("Bearer ") && self!._tokens.ContainsKey(auth[7..])))
            {
                c.Response.StatusCode = 401;
                await c.Response.WriteAsJsonAsync(new { error = new { message = "User Not Authenticated" }, status = "failure" });
                return;
            }
            await next();
        });

        app.MapPost("/api/now/table/{table}", async (string table, HttpContext c) =>
        {
            var record = (await JsonNode.ParseAsync(c.Request.Body))!.AsObject();
            var seq = Interlocked.Increment(ref self!._seq);
            var sysId = Guid.NewGuid().ToString("N");
            record["sys_id"] = sysId;
            // Every table other than change_request gets an INC number; a real instance numbers
            // each table with its own prefix.
            record["number"] = (table == "change_request" ? "CHG" : "INC") + (table == "change_request" ? 30000 + seq : 10000 + seq).ToString("D7");
            record["state"] ??= table == "change_request" ? "-5" : "1";
            self.Note(sysId, record);
            self.Tables.GetOrAdd(table, _ => new())[sysId] = record;
            return Results.Json(new { result = record }, statusCode: 201);
        });

        app.MapMethods("/api/now/table/{table}/{sysId}", ["PATCH"], async (string table, string sysId, HttpContext c) =>
        {
            if (!self!.Tables.GetOrAdd(table, _ => new()).TryGetValue(sysId, out var record))
                return Results.Json(new { error = new { message = "No Record found" }, status = "failure" }, statusCode: 404);
            var patch = (await JsonNode.ParseAsync(c.Request.Body))!.AsObject();
            self.Note(sysId, patch);
            foreach (var (k, v) in patch.ToList()) record[k] = v?.DeepClone();
            return Results.Json(new { result = record });
        });

        app.MapGet("/api/now/table/{table}", (string table, HttpContext c) =>
        {
            // Only field=value terms joined by ^ are understood; real encoded queries also take
            // operators such as LIKE, ^OR and ORDERBY, which match nothing here.
            var terms = c.Request.Query["sysparm_query"].ToString().Split('^', StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.Split('=', 2)).ToArray();
            var limit = int.TryParse(c.Request.Query["sysparm_limit"], out var l) ? l : 10000;
            var hits = self!.Tables.GetOrAdd(table, _ => new()).Values
                .Where(r => terms.All(t => t.Length == 2 && r[t[0]]?.ToString() == t[1]))
                .Take(limit).Select(r => r.DeepClone()).ToArray();
            return Results.Json(new JsonObject { ["result"] = new JsonArray(hits) });
        });

        app.MapPost("/api/now/attachment/file", async (HttpContext c) =>
        {
            var q = c.Request.Query;
            string table = q["table_name"].ToString(), sysId = q["table_sys_id"].ToString(), name = q["file_name"].ToString();
            if (!self!.Tables.GetOrAdd(table, _ => new()).ContainsKey(sysId))
                return Results.Json(new { error = new { message = "Invalid table or record" }, status = "failure" }, statusCode: 400);
            using var ms = new MemoryStream();
            await c.Request.Body.CopyToAsync(ms);
            var type = c.Request.ContentType ?? "application/octet-stream";
            self.Attachments.Add((table, sysId, name, type, ms.ToArray()));
            return Results.Json(new { result = new { sys_id = Guid.NewGuid().ToString("N"), file_name = name, content_type = type,
                size_bytes = ms.Length, table_name = table, table_sys_id = sysId } }, statusCode: 201);
        });

        await app.StartAsync();
        self = new ServiceNowServer(app);
        return self;
    }

    /// <summary>work_notes is a journal field: each write appends an entry and the field reads back empty.</summary>
    private void Note(string sysId, JsonObject fields)
    {
        if (fields["work_notes"]?.ToString() is { Length: > 0 } note)
            lock (WorkNotes) WorkNotes.GetOrAdd(sysId, _ => []).Add(note);
        if (fields.ContainsKey("work_notes")) fields["work_notes"] = "";
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
