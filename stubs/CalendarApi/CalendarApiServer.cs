// Stand-in for the Microsoft Graph calendar API (/me/events, /me/calendarView) and the Google
// Calendar v3 API (/calendars/{id}/events), used by the Calendar connector (065).
// Events live in memory: create stores the JSON body under a new id, list returns the events whose
// start lies in the requested window, PATCH merges fields, DELETE removes (404 when unknown).
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Dalsavik.Stubs.CalendarApi;

public sealed class CalendarApiServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private int _next;
    public string BaseUrl { get; }
    /// <summary>Stored events by id ("graph" or "google:{calendarId}" as owner).</summary>
    public ConcurrentDictionary<string, (string Owner, JsonObject Event)> Events { get; } = new();

    private CalendarApiServer(WebApplication app) { _app = app; BaseUrl = app.Urls.First(); }

    public static async Task<CalendarApiServer> StartAsync(string accessToken = "cal-test-token", int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        CalendarApiServer? self = null;
        app.Use(async (c, next) =>
        {
            if (c.Request.Headers.Authorization != $"Bearer {accessToken}") { c.Response.StatusCode = 401; return; }
            await next();
        });

        async Task<IResult> Create(HttpContext c, string owner, string linkName)
        {
            var ev = (await JsonNode.ParseAsync(c.Request.Body))!.AsObject();
            var id = $"evt{Interlocked.Increment(ref self!._next)}";
            ev["id"] = id;
            ev[linkName] = $"{self.BaseUrl}/view/{id}";
            self.Events[id] = (owner, ev);
            return Results.Json(ev, statusCode: 201);
        }
        IResult List(string owner, string listName, string? from, string? to)
        {
            var hits = self!.Events.Values.Where(e => e.Owner == owner).Select(e => e.Event)
                .Where(e => InWindow(e["start"]?["dateTime"]?.GetValue<string>(), from, to))
                .OrderBy(e => e["start"]?["dateTime"]?.GetValue<string>()).Select(e => e.DeepClone());
            return Results.Json(new JsonObject { [listName] = new JsonArray(hits.ToArray()) });
        }
        async Task<IResult> Patch(HttpContext c, string owner, string id)
        {
            if (!self!.Events.TryGetValue(id, out var e) || e.Owner != owner) return Results.NotFound();
            foreach (var (k, v) in (await JsonNode.ParseAsync(c.Request.Body))!.AsObject().ToList()) e.Event[k] = v?.DeepClone();
            return Results.Json(e.Event);
        }
        IResult Delete(string owner, string id) =>
            self!.Events.TryGetValue(id, out var e) && e.Owner == owner && self.Events.TryRemove(id, out _) ? Results.NoContent() : Results.NotFound();

        app.MapPost("/me/events", (HttpContext c, CancellationToken _) => Create(c, "graph", "webLink"));
        app.MapGet("/me/calendarView", (string? startDateTime, string? endDateTime) => List("graph", "value", startDateTime, endDateTime));
        app.MapMethods("/me/events/{id}", new[] { "PATCH" }, (HttpContext c, string id) => Patch(c, "graph", id));
        app.MapDelete("/me/events/{id}", (string id) => Delete("graph", id));
        app.MapPost("/calendars/{cal}/events", (HttpContext c, string cal) => Create(c, "google:" + cal, "htmlLink"));
        app.MapGet("/calendars/{cal}/events", (string cal, string? timeMin, string? timeMax) => List("google:" + cal, "items", timeMin, timeMax));
        app.MapMethods("/calendars/{cal}/events/{id}", new[] { "PATCH" }, (HttpContext c, string cal, string id) => Patch(c, "google:" + cal, id));
        app.MapDelete("/calendars/{cal}/events/{id}", (string cal, string id) => Delete("google:" + cal, id));
        await app.StartAsync();
        self = new CalendarApiServer(app);
        return self;
    }

    private static DateTimeOffset Utc(string s) => DateTimeOffset.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);

    /// <summary>
    /// Only the start time is compared, inclusive at both ends. Graph's calendarView and Google's
    /// timeMin/timeMax also return an event that began before the window and still runs into it.
    /// </summary>
    private static bool InWindow(string? start, string? from, string? to) =>
        start is not null
        && (string.IsNullOrEmpty(from) || Utc(start) >= Utc(from))
        && (string.IsNullOrEmpty(to) || Utc(start) <= Utc(to));

    public async ValueTask DisposeAsync() { await _app.StopAsync(); await _app.DisposeAsync(); }
}
