// Stand-in for the InfluxDB 2.x HTTP API used by the InfluxDB connector (012); Debian ships only
// InfluxDB 1.6, which has no /api/v2. Serves POST /api/v2/write (line protocol, stored in memory per
// bucket) and POST /api/v2/query (a Flux subset: from |> range |> filter(==, and) |> last/limit/mean),
// answering CSV computed from the stored points. Every call needs "Authorization: Token <token>".
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Dalsavik.Stubs.InfluxDbApi;

/// <summary>One stored field value: its series (measurement, tags, field), time in ns and value text as written.</summary>
public sealed record Point(string Measurement, SortedDictionary<string, string> Tags, string Field, object Value, long TimeNs);

public sealed class InfluxDbApiServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    public string BaseUrl { get; }
    public string Token { get; }
    public string Org { get; }
    public ConcurrentDictionary<string, List<Point>> Buckets { get; } = new();

    private InfluxDbApiServer(WebApplication app, string token, string org) { _app = app; Token = token; Org = org; BaseUrl = app.Urls.First(); }

    public void CreateBucket(string name) => Buckets.TryAdd(name, new List<Point>());

    public static async Task<InfluxDbApiServer> StartAsync(string token = "influx-test-token", string org = "dalsavik", int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        InfluxDbApiServer? self = null;
        static IResult Error(int status, string code, string message) => Results.Json(new { code, message }, statusCode: status);

        app.Use(async (c, next) =>
        {
            if (c.Request.Headers.Authorization != $"Token {token}") { await Error(401, "unauthorized", "unauthorized access").ExecuteAsync(c); return; }
            // Only the org name is checked. InfluxDB 2.x also accepts orgID in its place, which
            // gets 404 here.
            if (c.Request.Query["org"] != org) { await Error(404, "not found", $"organization name \"{c.Request.Query["org"]}\" not found").ExecuteAsync(c); return; }
            await next();
        });

        app.MapPost("/api/v2/write", async (HttpContext c, string bucket, string? precision) =>
        {
            if (!self!.Buckets.TryGetValue(bucket, out var points)) return Error(404, "not found", $"bucket \"{bucket}\" not found");
            var body = await new StreamReader(c.Request.Body).ReadToEndAsync();
            var parsed = new List<Point>();
            foreach (var line in body.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#')))
            {
                try { parsed.AddRange(ParseLine(line, precision ?? "ns")); }
                catch (FormatException ex) { return Error(400, "invalid", $"unable to parse '{line}': {ex.Message}"); }
            }
            lock (points) points.AddRange(parsed);
            return Results.NoContent();
        });

        app.MapPost("/api/v2/query", async (HttpContext c) =>
        {
            // The body is read as bare Flux text. InfluxDB 2.x also accepts a JSON body whose
            // query field holds the Flux; this stub answers such a body with 400 because it does
            // not start with from().
            var flux = await new StreamReader(c.Request.Body).ReadToEndAsync();
            try
            {
                var csv = self!.Query(flux);
                return Results.Text(csv, "text/csv; charset=utf-8");
            }
            catch (FormatException ex) { return Error(400, "invalid", ex.Message); }
            catch (KeyNotFoundException ex) { return Error(404, "not found", ex.Message); }
        });

        await app.StartAsync();
        self = new InfluxDbApiServer(app, token, org);
        return self;
    }

    // ---- line protocol -------------------------------------------------------------------------

    private static List<string> SplitUnescaped(string s, char sep, bool quotes = false)
    {
        var parts = new List<string>(); var sb = new StringBuilder(); var inQ = false;
        for (var i = 0; i < s.Length; i++)
        {
            var ch = s[i];
            if (ch == '\\' && i + 1 < s.Length) { sb.Append(ch).Append(s[++i]); continue; }
            if (quotes && ch == '"') inQ = !inQ;
            if (ch == sep && !inQ) { parts.Add(sb.ToString()); sb.Clear(); continue; }
            sb.Append(ch);
        }
        parts.Add(sb.ToString());
        return parts;
    }

    private static string Unescape(string s) => Regex.Replace(s, @"\\(.)", "$1");

    private static IEnumerable<Point> ParseLine(string line, string precision)
    {
        var sections = SplitUnescaped(line, ' ', quotes: true).Where(p => p.Length > 0).ToList();
        if (sections.Count is < 2 or > 3) throw new FormatException("expected 'measurement[,tags] fields [timestamp]'");
        var key = SplitUnescaped(sections[0], ',');
        var tags = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var kv in key.Skip(1))
        {
            var p = SplitUnescaped(kv, '=');
            if (p.Count != 2 || p[1].Length == 0) throw new FormatException($"bad tag '{kv}'");
            tags[Unescape(p[0])] = Unescape(p[1]);
        }
        long ns = DateTime.UtcNow.Ticks * 100 - DateTime.UnixEpoch.Ticks * 100;
        if (sections.Count == 3)
        {
            if (!long.TryParse(sections[2], out var ts)) throw new FormatException($"bad timestamp '{sections[2]}'");
            // A precision other than s, ms or us counts as nanoseconds here, whereas InfluxDB 2.x
            // answers 400 for a precision it does not know.
            ns = ts * precision switch { "s" => 1_000_000_000L, "ms" => 1_000_000L, "us" => 1_000L, _ => 1L };
        }
        foreach (var f in SplitUnescaped(sections[1], ',', quotes: true))
        {
            var p = SplitUnescaped(f, '=', quotes: true);
            if (p.Count != 2 || p[1].Length == 0) throw new FormatException($"bad field '{f}'");
            yield return new Point(Unescape(key[0]), tags, Unescape(p[0]), FieldValue(p[1]), ns);
        }
    }

    private static object FieldValue(string v)
    {
        if (v.StartsWith('"') && v.EndsWith('"') && v.Length >= 2) return v[1..^1].Replace("\\\"", "\"").Replace("\\\\", "\\");
        if ((v.EndsWith('i') || v.EndsWith('u')) && long.TryParse(v[..^1], out var l)) return l;
        if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
        return v.ToLowerInvariant() switch
        {
            "t" or "true" => true, "f" or "false" => false,
            _ => throw new FormatException($"bad field value '{v}'")
        };
    }

    // ---- Flux subset ---------------------------------------------------------------------------

    private string Query(string flux)
    {
        var stages = flux.Split("|>").Select(s => s.Trim()).ToList();
        var from = Regex.Match(stages[0], @"^from\(\s*bucket\s*:\s*""([^""]+)""\s*\)$");
        if (!from.Success) throw new FormatException("query must start with from(bucket: \"...\")");
        if (!Buckets.TryGetValue(from.Groups[1].Value, out var stored)) throw new KeyNotFoundException($"failed to initialize execute state: could not find bucket \"{from.Groups[1].Value}\"");
        List<Point> rows; lock (stored) rows = stored.ToList();
        long now = DateTime.UtcNow.Ticks * 100 - DateTime.UnixEpoch.Ticks * 100, start = 0, stop = now;
        Func<IEnumerable<Point>, IEnumerable<Point>> reduce = g => g;
        var ranged = false;
        foreach (var stage in stages.Skip(1))
        {
            Match m;
            if ((m = Regex.Match(stage, @"^range\(\s*start\s*:\s*([^,\)]+?)\s*(?:,\s*stop\s*:\s*([^\)]+?)\s*)?\)$")).Success)
            {
                start = Time(m.Groups[1].Value, now);
                if (m.Groups[2].Success) stop = Time(m.Groups[2].Value, now);
                ranged = true;
                rows = rows.Where(p => p.TimeNs >= start && p.TimeNs < stop).ToList();
            }
            else if ((m = Regex.Match(stage, @"^filter\(\s*fn\s*:\s*\(\s*r\s*\)\s*=>\s*(.+)\)$")).Success)
            {
                var conds = Regex.Split(m.Groups[1].Value, @"\s+and\s+").Select(c => Regex.Match(c.Trim(), @"^r\.(\w+)\s*==\s*""([^""]*)""$")).ToList();
                if (conds.Any(c => !c.Success)) throw new FormatException("filter supports only r.<column> == \"value\" joined by and");
                rows = rows.Where(p => conds.All(c => Column(p, c.Groups[1].Value) == c.Groups[2].Value)).ToList();
            }
            else if (stage == "last()") reduce = g => g.OrderBy(p => p.TimeNs).TakeLast(1);
            else if ((m = Regex.Match(stage, @"^limit\(\s*n\s*:\s*(\d+)\s*\)$")).Success) { var n = int.Parse(m.Groups[1].Value); reduce = g => g.OrderBy(p => p.TimeNs).Take(n); }
            else if (stage == "mean()") reduce = g => new[] { g.First() with { Value = g.Average(p => Convert.ToDouble(p.Value, CultureInfo.InvariantCulture)), TimeNs = -1 } };
            else throw new FormatException($"unsupported Flux stage '{stage}'");
        }
        if (!ranged) throw new FormatException("error calling function \"from\": bucket query requires a range()");

        // One table per series (measurement, field and tag set), as Flux groups by default.
        var tables = rows.GroupBy(p => (p.Measurement, p.Field, string.Join(",", p.Tags.Select(t => t.Key + "=" + t.Value))))
            .OrderBy(g => g.Key.ToString(), StringComparer.Ordinal).Select(g => reduce(g).ToList()).Where(t => t.Count > 0).ToList();
        // All tables share one header holding the union of tag keys, and a series without a tag
        // gets an empty cell. InfluxDB instead starts a new header block when the column set
        // changes, and mean() there drops _time rather than leaving it empty.
        var tagKeys = tables.SelectMany(t => t[0].Tags.Keys).Distinct().OrderBy(k => k, StringComparer.Ordinal).ToList();
        var sb = new StringBuilder();
        if (tables.Count == 0) return "";
        sb.Append(",result,table,_start,_stop,_time,_value,_field,_measurement").Append(string.Concat(tagKeys.Select(k => "," + k))).Append("\r\n");
        for (var i = 0; i < tables.Count; i++)
            foreach (var p in tables[i])
                sb.Append(",_result,").Append(i).Append(',').Append(Rfc(start)).Append(',').Append(Rfc(stop)).Append(',')
                  .Append(p.TimeNs < 0 ? "" : Rfc(p.TimeNs)).Append(',').Append(Csv(p.Value)).Append(',').Append(Csv(p.Field)).Append(',').Append(Csv(p.Measurement))
                  .Append(string.Concat(tagKeys.Select(k => "," + Csv(p.Tags.GetValueOrDefault(k) ?? "")))).Append("\r\n");
        return sb.ToString();
    }

    private static string Column(Point p, string name) => name switch
    {
        "_measurement" => p.Measurement, "_field" => p.Field,
        "_value" => Csv(p.Value), _ => p.Tags.GetValueOrDefault(name) ?? ""
    };

    private static long Time(string text, long now)
    {
        var m = Regex.Match(text, @"^(-?)(\d+)(ns|us|ms|s|m|h|d)$");
        if (m.Success)
        {
            var n = long.Parse(m.Groups[2].Value) * m.Groups[3].Value switch
            { "ns" => 1L, "us" => 1_000L, "ms" => 1_000_000L, "s" => 1_000_000_000L, "m" => 60_000_000_000L, "h" => 3_600_000_000_000L, _ => 86_400_000_000_000L };
            return m.Groups[1].Value == "-" ? now - n : now + n;
        }
        if (text == "0") return 0;
        if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var dt))
            return (dt.UtcTicks - DateTime.UnixEpoch.Ticks) * 100;
        throw new FormatException($"bad time '{text}'");
    }

    private static string Rfc(long ns) =>
        new DateTime(DateTime.UnixEpoch.Ticks + ns / 100, DateTimeKind.Utc).ToString("yyyy-MM-ddTHH:mm:ss.FFFFFFFK", CultureInfo.InvariantCulture);

    private static string Csv(object v)
    {
        var s = v switch { double d => d.ToString("R", CultureInfo.InvariantCulture), bool b => b ? "true" : "false", _ => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "" };
        return s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }

    public async ValueTask DisposeAsync() { await _app.StopAsync(); await _app.DisposeAsync(); }
}
