// Stand-in for the three weather providers the Weather connector (005) calls: Open-Meteo
// (geocoding /v1/search and /v1/forecast), OpenWeatherMap (/data/2.5/weather) and WeatherAPI.com
// (/v1/current.json). Holds the stations a test adds; each answer is looked up from the request's
// place name or coordinates and converted to the units the request asks for.
using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Dalsavik.Stubs.WeatherApi;

/// <summary>One observed place. Wmo is the WMO weather code (0 clear, 1-3 cloudy, 61 rain, 71 snow).</summary>
public sealed record Station(string Name, double Latitude, double Longitude, double TempC, double HumidityPct, double WindKmh, double PrecipMm, int Wmo);

public sealed class WeatherApiServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    public string BaseUrl { get; }
    public ConcurrentDictionary<string, Station> Stations { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>The key OpenWeatherMap and WeatherAPI requests must carry.</summary>
    public string ApiKey { get; }

    private WeatherApiServer(WebApplication app, string apiKey) { _app = app; ApiKey = apiKey; BaseUrl = app.Urls.First(); }

    public void Add(Station s) => Stations[s.Name] = s;

    private Station? Find(string? q)
    {
        if (string.IsNullOrWhiteSpace(q)) return null;
        if (Stations.TryGetValue(q.Trim(), out var byName)) return byName;
        var p = q.Split(',');
        return p.Length == 2 && double.TryParse(p[0], CultureInfo.InvariantCulture, out var lat) && double.TryParse(p[1], CultureInfo.InvariantCulture, out var lon)
            ? Nearest(lat, lon) : null;
    }

    private Station? Nearest(double lat, double lon) =>
        Stations.Values.Where(s => Math.Abs(s.Latitude - lat) <= 0.5 && Math.Abs(s.Longitude - lon) <= 0.5)
            .OrderBy(s => Math.Abs(s.Latitude - lat) + Math.Abs(s.Longitude - lon)).FirstOrDefault();

    private static double F(double c) => Math.Round(c * 9 / 5 + 32, 1);

    public static async Task<WeatherApiServer> StartAsync(string apiKey = "weather-test-key", int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        WeatherApiServer? self = null;

        app.MapGet("/v1/search", (string? name) =>
        {
            // This gives at most one station, whose full name matches, unlike Open-Meteo's search,
            // which matches partial names and returns several.
            var s = self!.Find(name);
            return Results.Json(s is null ? new { results = Array.Empty<object>() }
                : new { results = new object[] { new { name = s.Name, latitude = s.Latitude, longitude = s.Longitude } } });
        });
        app.MapGet("/v1/forecast", (double latitude, double longitude, string? temperature_unit) =>
        {
            var s = self!.Nearest(latitude, longitude);
            // Open-Meteo answers for any coordinates. Here only a station within 0.5 degrees in
            // both latitude and longitude does.
            if (s is null) return Results.Json(new { error = true, reason = "No data for this location" }, statusCode: 400);
            var temp = temperature_unit == "fahrenheit" ? F(s.TempC) : s.TempC;
            return Results.Json(new { latitude, longitude, current = new { temperature_2m = temp, relative_humidity_2m = s.HumidityPct, wind_speed_10m = s.WindKmh, precipitation = s.PrecipMm, weather_code = s.Wmo } });
        });
        app.MapGet("/data/2.5/weather", (string? q, string? appid, string? units) =>
        {
            if (appid != self!.ApiKey) return Results.Json(new { cod = 401, message = "Invalid API key." }, statusCode: 401);
            // A query with a country suffix such as "Oslo,NO" finds nothing here, though
            // OpenWeatherMap accepts it.
            var s = self.Find(q);
            if (s is null) return Results.Json(new { cod = "404", message = "city not found" }, statusCode: 404);
            var imperial = units == "imperial";
            var id = s.Wmo switch { 0 => 800, <= 3 => 801 + s.Wmo, >= 71 and <= 77 => 600, >= 95 => 200, >= 51 => 500, _ => 701 };
            return Results.Json(new
            {
                name = s.Name,
                weather = new[] { new { id } },
                main = new { temp = imperial ? F(s.TempC) : s.TempC, humidity = s.HumidityPct },
                wind = new { speed = imperial ? Math.Round(s.WindKmh / 1.609344, 2) : Math.Round(s.WindKmh / 3.6, 2) },
                rain = new Dictionary<string, double> { ["1h"] = s.PrecipMm }
            });
        });
        app.MapGet("/v1/current.json", (string? key, string? q) =>
        {
            if (key != self!.ApiKey) return Results.Json(new { error = new { code = 2006, message = "API key is invalid." } }, statusCode: 401);
            var s = self.Find(q);
            if (s is null) return Results.Json(new { error = new { code = 1006, message = "No matching location found." } }, statusCode: 400);
            var code = s.Wmo switch { 0 => 1000, <= 3 => 1003, >= 71 and <= 77 => 1213, >= 51 => 1183, _ => 1030 };
            return Results.Json(new { location = new { name = s.Name }, current = new { temp_c = s.TempC, humidity = s.HumidityPct, wind_kph = s.WindKmh, precip_mm = s.PrecipMm, condition = new { code } } });
        });

        await app.StartAsync();
        self = new WeatherApiServer(app, apiKey);
        return self;
    }

    public async ValueTask DisposeAsync() { await _app.StopAsync(); await _app.DisposeAsync(); }
}
