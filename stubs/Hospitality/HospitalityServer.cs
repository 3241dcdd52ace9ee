// Stand-in for the property-management and room-device services used by the Hospitality connectors (053),
// one HTTP server on 127.0.0.1 with the paths of their default brands:
//   booking API   GET  /properties/{pid}/reservations?status=active | ?upcoming=true&hours=N, GET /reservations/{id}/guest
//   Nuki lock     GET  /smartlock/{id}, POST /smartlock/{id}/auth, DELETE /smartlock/{id}/auth/{codeId}, GET /smartlock/{id}/log?count=N
//   Tado zones    GET  /zones/{z}/state, PUT /zones/{z}/overlay ({mode} or {temperature:{celsius}})
//   Shelly meter  GET  /emeter/{channel}   (power, voltage, current, total in watt-minutes)
//   HTTP sensors  GET  /sensors/{id}
// Booking, lock and thermostat calls must carry the Bearer token given at start.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Dalsavik.Stubs.Hospitality;

public sealed record Reservation(string Id, string PropertyId, string UnitName, DateTime CheckIn, DateTime CheckOut, int Guests, JsonObject Guest);

public sealed class HospitalityServer : IAsyncDisposable
{
    public sealed class Lock
    {
        public bool Locked { get; set; } = true;
        public int BatteryLevel { get; set; } = 80;
        public ConcurrentDictionary<string, JsonObject> Codes { get; } = new();
        public List<JsonObject> Log { get; } = new();
    }

    public sealed class Zone
    {
        public double Measured { get; set; } = 19.0;
        public double Humidity { get; set; } = 45.0;
        public double Target { get; set; } = 19.0;
        public string Mode { get; set; } = "comfort";
    }

    private readonly WebApplication _app;
    public List<Reservation> Reservations { get; } = new();
    public ConcurrentDictionary<string, Lock> Locks { get; } = new();
    public ConcurrentDictionary<string, Zone> Zones { get; } = new();
    public ConcurrentDictionary<int, (double Power, double Voltage, double WattMinutes)> Meter { get; } = new();
    public ConcurrentDictionary<string, JsonObject> Sensors { get; } = new();
    public string BaseUrl => _app.Urls.First();
    public string HostPort => new Uri(BaseUrl).Authority;

    private HospitalityServer(string token, int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        _app = builder.Build();
        _app.Use(async (c, next) =>
        {
            var open = c.Request.Path.StartsWithSegments("/emeter") || c.Request.Path.StartsWithSegments("/sensors");
            if (!open && c.Request.Headers.Authorization != $"Bearer {token}") { c.Response.StatusCode = 401; return; }
            await next(c);
        });

        _app.MapGet("/properties/{pid}/reservations", (string pid, string? status, bool? upcoming, int? hours) =>
        {
            var now = DateTime.UtcNow;
            var list = Reservations.Where(r => r.PropertyId == pid).Where(r => upcoming == true
                    ? r.CheckIn > now && r.CheckIn <= now.AddHours(hours ?? 48)
                    : status != "active" || (r.CheckIn <= now && now < r.CheckOut))
                .OrderBy(r => r.CheckIn)
                .Select(r => new
                {
                    id = r.Id, guestName = r.Guest["name"]?.GetValue<string>(), guestEmail = r.Guest["email"]?.GetValue<string>(),
                    guestPhone = r.Guest["phone"]?.GetValue<string>(), checkIn = r.CheckIn.ToString("O"), checkOut = r.CheckOut.ToString("O"),
                    nights = (int)(r.CheckOut.Date - r.CheckIn.Date).TotalDays, guests = r.Guests, unitName = r.UnitName,
                });
            return Results.Json(list);
        });
        _app.MapGet("/reservations/{id}/guest", (string id) =>
            Reservations.FirstOrDefault(r => r.Id == id) is { } r ? Results.Text(r.Guest.ToJsonString(), "application/json") : Results.NotFound());

        _app.MapGet("/smartlock/{id}", (string id) => Locks.TryGetValue(id, out var l)
            ? Results.Json(new { state = l.Locked ? 1 : 3, batteryLevel = l.BatteryLevel, lastActivity = l.Log.LastOrDefault()?["date"]?.GetValue<string>() })
            : Results.NotFound());
        _app.MapPost("/smartlock/{id}/auth", (string id, JsonObject body) =>
        {
            if (!Locks.TryGetValue(id, out var l)) return Results.NotFound();
            var codeId = body["codeId"]?.GetValue<string>() ?? Guid.NewGuid().ToString("N");
            l.Codes[codeId] = body;
            AddLog(l, "auth-created", body["name"]?.GetValue<string>());
            return Results.NoContent();
        });
        _app.MapDelete("/smartlock/{id}/auth/{codeId}", (string id, string codeId) =>
        {
            if (!Locks.TryGetValue(id, out var l) || !l.Codes.TryRemove(codeId, out var code)) return Results.NotFound();
            AddLog(l, "auth-revoked", code["name"]?.GetValue<string>());
            return Results.NoContent();
        });
        _app.MapGet("/smartlock/{id}/log", (string id, int? count) =>
        {
            if (!Locks.TryGetValue(id, out var l)) return Results.NotFound();
            lock (l.Log) return Results.Json(l.Log.AsEnumerable().Reverse().Take(count ?? 20).ToList());
        });

        _app.MapGet("/zones/{z}/state", (string z) => Zones.TryGetValue(z, out var zone)
            ? Results.Json(new
            {
                temperature = zone.Measured, humidity = zone.Humidity, mode = zone.Mode, setting = new { temperature = zone.Target },
                activityDataPoints = new { heatingPower = new { percentage = Math.Clamp((zone.Target - zone.Measured) * 20, 0, 100) } },
            })
            : Results.NotFound());
        _app.MapPut("/zones/{z}/overlay", (string z, JsonObject body) =>
        {
            if (!Zones.TryGetValue(z, out var zone)) return Results.NotFound();
            if (body["mode"] is { } m) zone.Mode = m.GetValue<string>();
            if (body["temperature"]?["celsius"] is { } c) zone.Target = c.GetValue<double>();
            return Results.Json(new { setting = new { temperature = zone.Target }, mode = zone.Mode });
        });

        _app.MapGet("/emeter/{ch:int}", (int ch) => Meter.TryGetValue(ch, out var m)
            ? Results.Json(new { power = m.Power, voltage = m.Voltage, current = Math.Round(m.Power / m.Voltage, 3), total = m.WattMinutes, is_valid = true })
            : Results.NotFound());
        _app.MapGet("/sensors/{id}", (string id) => Sensors.TryGetValue(id, out var s) ? Results.Text(s.ToJsonString(), "application/json") : Results.NotFound());
    }

    private static void AddLog(Lock l, string action, string? name)
    {
        lock (l.Log) l.Log.Add(new JsonObject { ["action"] = action, ["name"] = name, ["date"] = DateTime.UtcNow.ToString("O") });
    }

    public static async Task<HospitalityServer> StartAsync(string token, int port = 0)
    {
        var s = new HospitalityServer(token, port);
        await s._app.StartAsync();
        return s;
    }

    public async ValueTask DisposeAsync() { await _app.StopAsync(); await _app.DisposeAsync(); }
}
