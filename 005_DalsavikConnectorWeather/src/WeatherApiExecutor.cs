/*
 * Fetches the current weather for one configured location and turns it into a uniform step result.
 * ExecuteAsync reads the node settings and returns early when no location is set or the run is a
 * dry run. Otherwise it calls CallProviderAsync under a timeout, and that method routes to one of
 * three provider readers. Each reader maps its provider's JSON into a WeatherReading.
 * DeriveCondition then maps the provider's weather code to clear, cloudy, rain, snow or unknown.
 * MakeEnvelope packs the reading, status and condition into the data object. Every path returns
 * StepOutcome.Ok, so a failed call shows up only as status "unavailable".
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Weather;

/// <summary>
/// Executor behind the "weather"/"current" capability; it keeps no state between calls, because
/// every helper is static and takes its inputs as arguments.
/// </summary>
public sealed class WeatherApiExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "weather";
    public override string CapabilityId => "current";

    // ── CapabilityExecutor ───────────────────────────────────────────────────

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var settings = node.Settings;
        string location = settings.GetValueOrDefault("location")?.ToString() ?? string.Empty;
        string provider = settings.GetValueOrDefault("provider")?.ToString() ?? "open-meteo";
        string apiKey   = settings.GetValueOrDefault("apiKey")?.ToString()   ?? string.Empty;
        string units    = settings.GetValueOrDefault("units")?.ToString()    ?? "celsius";
        // A missing or non-numeric timeoutMs falls back to 10 000 ms; "0" parses and cancels the
        // call at once, which ends as status "unavailable".
        int timeoutMs   = int.TryParse(settings.GetValueOrDefault("timeoutMs")?.ToString(), out int t) ? t : 10_000;
        // Optional address setting: one base URL for every provider call; blank keeps each provider's own host.
        string? baseUrl = settings.GetValueOrDefault("baseUrl")?.ToString()?.TrimEnd('/') is { Length: > 0 } b ? b : null;

        // No location configured → skip, produce unavailable envelope.
        if (string.IsNullOrWhiteSpace(location))
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                MakeEnvelope(r: null, status: "unavailable", condition: "unknown"));

        // DryRun: return a static simulated envelope (no external call).
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { data = new { temperature_c = (double?)0.0, humidity_pct = (double?)0.0, wind_speed_kmh = (double?)0.0, precipitation_mm = (double?)0.0,
                                   is_raining = false, condition = "unknown", status = "dry-run-simulated" }, success = true });

        // Live: call the provider.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source stops the provider call either when the caller cancels or when
        // timeoutMs elapses, whichever comes first.
        cts.CancelAfter(timeoutMs);

        string status;
        WeatherReading? reading;
        try
        {
            // For Open-Meteo, the same baseUrl serves both the geocoding and forecast requests, so
            // one override redirects both.
            reading = await CallProviderAsync(provider, location, apiKey, units, cts.Token, baseUrl).ConfigureAwait(false);
            // A null reading means the provider answered but no reading could be built (unresolved
            // place or no "current" object), so the status is "partial" rather than "unavailable".
            status  = reading is not null ? "ok" : "partial";
        }
        catch
        {
            // Any exception lands here, including the timeout's cancellation, HTTP errors and
            // malformed JSON; the step still succeeds, with all measurements null and condition
            // "unknown".
            reading = null;
            status  = "unavailable";
        }

        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
            MakeEnvelope(reading, status, DeriveCondition(reading)));
    }

    // ── Envelope helper ───────────────────────────────────────────────────────

    private static object MakeEnvelope(WeatherReading? r, string status, string condition)
    {
        // Snow counts as raining, and so does any positive precipitation; for example, condition
        // "clear" with 0.2 mm still yields is_raining = true.
        bool isRaining = condition == "rain" || condition == "snow"
                         || (r is not null && r.PrecipitationMm is > 0);
        return new
        {
            data = new
            {
                temperature_c   = r?.TemperatureC,
                humidity_pct    = r?.HumidityPercent,
                wind_speed_kmh  = r?.WindSpeedKmh,
                precipitation_mm = r?.PrecipitationMm,
                is_raining     = isRaining,
                condition       = condition,
                status          = status,
            }
        };
    }

    // ── Provider calls ────────────────────────────────────────────────────────

    private static async Task<WeatherReading?> CallProviderAsync(
        string provider, string location, string apiKey, string units, CancellationToken ct, string? baseUrl = null)
    {
        // With disposeHandler false, disposing this per-call client leaves the shared handler open
        // for later calls.
        using var http = new HttpClient(SharedHttpHandler.Instance, disposeHandler: false);
        http.DefaultRequestHeaders.Add("User-Agent", "Dalsavik/1.0");

        // Matching is exact and case-sensitive, so "open-meteo", an empty string or
        // "OpenWeatherMap" all go to Open-Meteo; only the two exact lowercase names pick another
        // provider.
        return provider switch
        {
            "openweathermap" => await CallOpenWeatherMapAsync(http, location, apiKey, units, ct, baseUrl).ConfigureAwait(false),
            "weatherapi"     => await CallWeatherApiAsync(http, location, apiKey, ct, baseUrl).ConfigureAwait(false),
            _                => await CallOpenMeteoAsync(http, location, units, ct, baseUrl).ConfigureAwait(false),
        };
    }

    // Open-Meteo: https://open-meteo.com/ (no key required)
    // We need lat/long first via geocoding; this uses their geocoding API if location is a city/address.
    private static async Task<WeatherReading?> CallOpenMeteoAsync(
        HttpClient http, string location, string units, CancellationToken ct, string? baseUrl = null)
    {
        // Optional geocode pass
        (string? lat, string? lon) = await ResolveLocationAsync(http, location, ct, baseUrl).ConfigureAwait(false);
        // An unresolved place returns null instead of throwing, which ExecuteAsync reports as
        // "partial".
        if (lat is null || lon is null) return null;

        // Any units value other than "fahrenheit" requests Celsius; wind is always requested in
        // km/h and precipitation in mm, matching the reading's field names.
        string tempUnit = units == "fahrenheit" ? "fahrenheit" : "celsius";
        string url =
            $"{baseUrl ?? "https://api.open-meteo.com"}/v1/forecast" +
            $"?latitude={lat}&longitude={lon}" +
            $"&current=temperature_2m,relative_humidity_2m,wind_speed_10m,precipitation,weather_code" +
            $"&temperature_unit={tempUnit}&wind_speed_unit=kmh" +
            $"&precipitation_unit=mm" +
            $"&forecast_days=1";

        string json = await http.GetStringAsync(url, ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(json);

        // Open-Meteo readings leave ProviderSource null, so DeriveCondition reads their
        // weather_code with the WMO table.
        if (!doc.RootElement.TryGetProperty("current", out JsonElement cur)) return null;
        return new WeatherReading
        {
            TemperatureC    = GetDouble(cur, "temperature_2m"),
            HumidityPercent = GetDouble(cur, "relative_humidity_2m"),
            WindSpeedKmh    = GetDouble(cur, "wind_speed_10m"),
            PrecipitationMm = GetDouble(cur, "precipitation"),
            WeatherCode      = GetInt(cur, "weather_code"),
        };
    }

    /// <summary>
    /// Returns invariant-culture strings ready for the query, so a comma decimal separator from the
    /// host culture never reaches the URL.
    /// </summary>
    private static async Task<(string? lat, string? lon)> ResolveLocationAsync(
        HttpClient http, string location, CancellationToken ct, string? baseUrl = null)
    {
        // If already a lat,lon pair, skip geocode.
        string[] parts = location.Split(',');
        // "48.85, 2.35" splits into two parts that both parse, so it is used directly; "Paris,
        // France" also splits in two but fails to parse, so it goes to geocoding.
        if (parts.Length == 2
            && double.TryParse(parts[0].Trim(), System.Globalization.NumberStyles.Any,
                               System.Globalization.CultureInfo.InvariantCulture, out double lat)
            && double.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Any,
                               System.Globalization.CultureInfo.InvariantCulture, out double lon))
        {
            return (lat.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    lon.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        string encoded = Uri.EscapeDataString(location);
        string geoUrl  = $"{baseUrl ?? "https://geocoding-api.open-meteo.com"}/v1/search?name={encoded}&count=1&language=en&format=json";
        string geoJson = await http.GetStringAsync(geoUrl, ct).ConfigureAwait(false);
        using var geoDoc = JsonDocument.Parse(geoJson);

        // A response without "results" means no match, so the caller gets (null, null) and no
        // forecast request is sent.
        if (!geoDoc.RootElement.TryGetProperty("results", out JsonElement results)) return (null, null);
        // With count=1 only the top match is used; an empty array gives a default element whose
        // ValueKind is Undefined, caught on the next line.
        JsonElement first = results.EnumerateArray().FirstOrDefault();
        if (first.ValueKind == JsonValueKind.Undefined) return (null, null);

        string? resolvedLat = first.TryGetProperty("latitude",  out JsonElement lt) ? lt.GetDouble().ToString(System.Globalization.CultureInfo.InvariantCulture) : null;
        string? resolvedLon = first.TryGetProperty("longitude", out JsonElement ln) ? ln.GetDouble().ToString(System.Globalization.CultureInfo.InvariantCulture) : null;
        return (resolvedLat, resolvedLon);
    }

    // OpenWeatherMap Current Weather (?units=metric|imperial)
    private static async Task<WeatherReading?> CallOpenWeatherMapAsync(
        HttpClient http, string location, string apiKey, string units, CancellationToken ct, string? baseUrl = null)
    {
        // Any units value other than "fahrenheit" selects metric.
        string unitParam = units == "fahrenheit" ? "imperial" : "metric";
        string encoded = Uri.EscapeDataString(location);
        string url = $"{baseUrl ?? "https://api.openweathermap.org"}/data/2.5/weather" +
                     $"?q={encoded}&appid={apiKey}&units={unitParam}";

        string json = await http.GetStringAsync(url, ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;

        // Every field is optional: a missing object or a non-numeric value leaves that measurement
        // null instead of failing the call.
        double? temp   = root.TryGetProperty("main", out var main)  ? GetDouble(main, "temp")       : null;
        double? hum    = root.TryGetProperty("main", out var m2)    ? GetDouble(m2, "humidity")      : null;
        double? wind   = root.TryGetProperty("wind", out var wind_) ? GetDouble(wind_, "speed")      : null;
        double? rain   = root.TryGetProperty("rain", out var rain_) ? GetDouble(rain_, "1h")         : null;
                       // Snow depth is used only when no rain amount was found, so a response with
                       // both reports the rain figure.
                       rain ??= root.TryGetProperty("snow", out var snow_) ? GetDouble(snow_, "1h") : null;

        // Only the first entry of the "weather" array supplies the condition id.
        int? wCode = root.TryGetProperty("weather", out var wArr) && wArr.GetArrayLength() > 0
                     ? GetInt(wArr[0], "id") : null;

        // Metric wind speed is reported in m/s; convert to km/h.
        if (unitParam == "metric" && wind.HasValue)
            wind = Math.Round(wind.Value * 3.6, 1);

        // ProviderSource "owm" tells DeriveCondition to read WeatherCode as an OpenWeatherMap id.
        return new WeatherReading
        {
            TemperatureC    = temp,
            HumidityPercent = hum,
            WindSpeedKmh    = wind,
            PrecipitationMm = rain,
            WeatherCode     = wCode,
            ProviderSource  = "owm",
        };
    }

    // WeatherAPI.com: reads the Celsius fields of the current reading.
    private static async Task<WeatherReading?> CallWeatherApiAsync(
        HttpClient http, string location, string apiKey, CancellationToken ct, string? baseUrl = null)
    {
        string encoded = Uri.EscapeDataString(location);
        // Only the Celsius, km/h and millimetre fields are read, so no units parameter is sent.
        string url = $"{baseUrl ?? "https://api.weatherapi.com"}/v1/current.json?key={apiKey}&q={encoded}&aqi=no";

        string json = await http.GetStringAsync(url, ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("current", out JsonElement cur)) return null;

        return new WeatherReading
        {
            TemperatureC    = GetDouble(cur, "temp_c"),
            HumidityPercent = GetDouble(cur, "humidity"),
            WindSpeedKmh    = GetDouble(cur, "wind_kph"),
            PrecipitationMm = GetDouble(cur, "precip_mm"),
            WeatherCode      = cur.TryGetProperty("condition", out var cond) ? GetInt(cond, "code") : null,
            ProviderSource   = "weatherapi",
        };
    }

    // ── Condition derivation ──────────────────────────────────────────────────

    private static string DeriveCondition(WeatherReading? r)
    {
        // The provider-specific tables are tried first because the same number means different
        // things per provider; a reading with no code falls through to the precipitation check.
        if (r is null) return "unknown";

        // WeatherAPI.com condition codes
        if (r.ProviderSource == "weatherapi" && r.WeatherCode is int waCode)
        {
            // Examples: 1000 gives "clear", 1183 falls in 1063–1201 and gives "rain", 1213 gives
            // "snow"; codes between the ranges, such as 1031–1062, give "unknown".
            return waCode switch
            {
                1000                                                              => "clear",
                >= 1003 and <= 1030                                               => "cloudy",
                >= 1063 and <= 1201                                               => "rain",
                >= 1204 and <= 1282                                               => "snow",
                _                                                                 => "unknown",
            };
        }

        // OpenWeatherMap condition ids
        if (r.ProviderSource == "owm" && r.WeatherCode is int owCode)
        {
            // Ids 200–399 and 500–599 both map to "rain", 802 gives "cloudy", and the 700s are not
            // matched, so they give "unknown".
            return owCode switch
            {
                >= 200 and <  400  => "rain",
                >= 500 and <  600  => "rain",
                >= 600 and <  700  => "snow",
                800                => "clear",
                >= 801 and <  900  => "cloudy",
                _                  => "unknown",
            };
        }

        // Open-Meteo WMO code
        if (r.WeatherCode is int wCode)
        {
            // Example: 61 lies in 51–67 and gives "rain", 73 gives "snow", and 45 matches no arm,
            // giving "unknown".
            return wCode switch
            {
                0                  => "clear",
                1 or 2 or 3        => "cloudy",
                >= 51 and <= 67    => "rain",
                >= 71 and <= 77    => "snow",
                >= 80 and <= 82    => "rain",
                >= 85 and <= 86    => "snow",
                >= 95 and <= 99    => "rain",
                _                  => "unknown",
            };
        }

        // Precipitation-only fallback
        if (r.PrecipitationMm is > 0) return "rain";
        // Reached when there is no code and precipitation is null or zero.
        return "unknown";
    }

    // ── JSON helpers ──────────────────────────────────────────────────────────

    private static readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// A present but non-numeric value, such as a string or null, yields null the same way a
    /// missing property does.
    /// </summary>
    private static double? GetDouble(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out JsonElement v)) return null;
        return v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
    }

    private static int? GetInt(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out JsonElement v)) return null;
        // GetInt32 throws for numbers that are not whole or do not fit in an int, such as 1.5;
        // inside a provider call that ends the step as "unavailable".
        return v.ValueKind == JsonValueKind.Number ? v.GetInt32() : null;
    }
}

/// <summary>
/// Provider-neutral reading that the provider readers fill and DeriveCondition and MakeEnvelope
/// consume; every measurement is nullable because each provider may omit any field.
/// </summary>
internal sealed class WeatherReading
{
    public double?  TemperatureC    { get; init; }
    public double?  HumidityPercent { get; init; }
    public double?  WindSpeedKmh    { get; init; }
    public double?  PrecipitationMm { get; init; }
    public int?     WeatherCode     { get; init; }
    public string?  ProviderSource  { get; init; }   // "owm" | "weatherapi" | null (Open-Meteo WMO)
}
