// Stand-in for an Elasticsearch 9 cluster's REST API, used by the Elasticsearch connector (063).
// Keeps indices and documents in memory and answers: _cluster/health, PUT/DELETE /{index},
// /{index}/_doc[/{id}] (index, get, delete), /{index}/_update/{id} (doc, doc_as_upsert), /_bulk
// (NDJSON index actions), /{index}/_search (match_all, term, match; from/size; sort with
// search_after; scroll; avg/sum/min/max/value_count/terms aggregations) and /_search/scroll.
// Every response carries X-Elastic-Product: Elasticsearch, which the client checks.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Dalsavik.Stubs.ElasticsearchServer;

public sealed class ElasticsearchServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly object _gate = new();
    private readonly Dictionary<string, SortedDictionary<string, JsonObject>> _indices = new();
    private readonly Dictionary<string, (List<JsonObject> Hits, int Next)> _scrolls = new();
    private int _nextId;
    public string BaseUrl { get; }
    /// <summary>The API key the client must send as "Authorization: ApiKey {key}".</summary>
    public string ApiKey { get; }

    private ElasticsearchServer(WebApplication app, string apiKey) { _app = app; ApiKey = apiKey; BaseUrl = app.Urls.First(); }

    public static async Task<ElasticsearchServer> StartAsync(string apiKey = "es-test-key", int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Services.AddRequestDecompression();   // the client gzips request bodies
        var app = builder.Build();
        app.UseRequestDecompression();
        ElasticsearchServer? s = null;
        app.Use(async (c, next) =>
        {
            c.Response.Headers["X-Elastic-Product"] = "Elasticsearch";
            if (c.Request.Headers.Authorization != $"ApiKey {apiKey}") { await Error(c, 401, "security_exception", "missing authentication credentials"); return; }
            await next();
        });
        IResult NotFound(string index) => Results.Json(new { error = new { type = "index_not_found_exception", reason = $"no such index [{index}]" }, status = 404 }, statusCode: 404);
        app.MapGet("/_cluster/health", () => Results.Json(new { cluster_name = "dalsavik-test", status = "green", number_of_nodes = 1, active_shards = s!._indices.Count, relocating_shards = 0, unassigned_shards = 0 }));
        app.MapPut("/{index}", (string index) => s!.Locked(() =>
        {
            if (s._indices.ContainsKey(index)) return Results.Json(new { error = new { type = "resource_already_exists_exception", reason = $"index [{index}] already exists" } }, statusCode: 400);
            s._indices[index] = new();
            return Results.Json(new { acknowledged = true, index });
        }));
        app.MapDelete("/{index}", (string index) => s!.Locked(() => s._indices.Remove(index) ? Results.Json(new { acknowledged = true }) : NotFound(index)));
        async Task<IResult> Put(string index, string? id, HttpContext c)
        {
            var doc = (await JsonNode.ParseAsync(c.Request.Body))!.AsObject();
            // Always answers 201, even when the id already existed, whereas Elasticsearch answers
            // 200 for an update.
            return s!.Locked(() => Results.Json(s.Store(index, id, doc), statusCode: 201));
        }
        app.MapPost("/{index}/_doc", (string index, HttpContext c) => Put(index, null, c));
        app.MapPut("/{index}/_doc/{id}", (string index, string id, HttpContext c) => Put(index, id, c));
        app.MapGet("/{index}/_doc/{id}", (string index, string id) => s!.Locked(() =>
            !s._indices.TryGetValue(index, out var docs) ? NotFound(index)
            : docs.TryGetValue(id, out var d) ? Results.Json(new { _index = index, _id = id, found = true, _source = d })
            : Results.Json(new { _index = index, _id = id, found = false }, statusCode: 404)));
        app.MapDelete("/{index}/_doc/{id}", (string index, string id) => s!.Locked(() =>
            !s._indices.TryGetValue(index, out var docs) ? NotFound(index)
            : Results.Json(new { _index = index, _id = id, result = docs.Remove(id) ? "deleted" : "not_found" }, statusCode: docs.ContainsKey(id) ? 200 : 200)));
        app.MapPost("/{index}/_update/{id}", async (string index, string id, HttpContext c) =>
        {
            var body = (await JsonNode.ParseAsync(c.Request.Body))!.AsObject();
            return s!.Locked(() =>
            {
                var docs = s._indices.GetValueOrDefault(index);
                var exists = docs?.ContainsKey(id) == true;
                if (!exists && body["doc_as_upsert"]?.GetValue<bool>() != true)
                    return Results.Json(new { error = new { type = "document_missing_exception", reason = $"[{id}]: document missing" }, status = 404 }, statusCode: 404);
                var doc = exists ? docs![id] : new JsonObject();
                foreach (var (k, v) in body["doc"]!.AsObject().ToList()) doc[k] = v?.DeepClone();
                s.Store(index, id, doc);
                return Results.Json(new { _index = index, _id = id, result = exists ? "updated" : "created" });
            });
        });
        app.MapPost("/_bulk", async (HttpContext c) =>
        {
            var lines = (await new StreamReader(c.Request.Body).ReadToEndAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries);
            return s!.Locked(() =>
            {
                var items = new JsonArray();
                for (var i = 0; i + 1 < lines.Length; i += 2)
                {
                    var action = JsonNode.Parse(lines[i])!["index"]!;
                    JsonNode? doc;
                    try { doc = JsonNode.Parse(lines[i + 1]); } catch (JsonException) { doc = null; }
                    if (doc is not JsonObject obj)
                        items.Add(new JsonObject { ["index"] = new JsonObject { ["_id"] = action["_id"]?.ToString(), ["status"] = 400, ["error"] = new JsonObject { ["type"] = "mapper_parsing_exception", ["reason"] = "failed to parse" } } });
                    else
                        items.Add(new JsonObject { ["index"] = JsonSerializer.SerializeToNode(s.Store(action["_index"]!.ToString(), action["_id"]?.ToString(), obj)) });
                }
                return Results.Json(new JsonObject { ["errors"] = items.Any(x => x!["index"]!["error"] is not null), ["items"] = items });
            });
        });
        app.MapPost("/{index}/_search", async (string index, string? scroll, HttpContext c) =>
        {
            var body = c.Request.ContentLength > 0 || c.Request.Headers.TransferEncoding.Count > 0 ? (await JsonNode.ParseAsync(c.Request.Body))?.AsObject() ?? new() : new JsonObject();
            return s!.Locked(() => s._indices.TryGetValue(index, out var docs) ? Results.Json(s.Search(index, docs, body, scroll)) : NotFound(index));
        });
        app.MapPost("/_search/scroll", async (HttpContext c) =>
        {
            var body = (await JsonNode.ParseAsync(c.Request.Body))!;
            var id = body["scroll_id"]!.ToString();
            return s!.Locked(() =>
            {
                if (!s._scrolls.TryGetValue(id, out var sc)) return Results.Json(new { error = new { type = "search_context_missing_exception", reason = "No search context found" } }, statusCode: 404);
                // Scroll pages are always ten hits, whatever size the search asked for, whereas
                // Elasticsearch keeps the opening search's size.
                var page = sc.Hits.Skip(sc.Next).Take(10).ToList();
                s._scrolls[id] = (sc.Hits, sc.Next + page.Count);
                return Results.Json(new JsonObject { ["_scroll_id"] = id, ["hits"] = new JsonObject { ["total"] = new JsonObject { ["value"] = sc.Hits.Count, ["relation"] = "eq" }, ["hits"] = new JsonArray(page.Select(h => h.DeepClone()).ToArray()) } });
            });
        });
        await app.StartAsync();
        s = new ElasticsearchServer(app, apiKey);
        return s;
    }

    private static Task Error(HttpContext c, int status, string type, string reason)
    {
        c.Response.StatusCode = status;
        return c.Response.WriteAsJsonAsync(new { error = new { type, reason }, status });
    }

    private T Locked<T>(Func<T> f) { lock (_gate) return f(); }

    private object Store(string index, string? id, JsonObject doc)
    {
        if (!_indices.TryGetValue(index, out var docs)) _indices[index] = docs = new();
        id ??= $"doc{++_nextId}";
        var created = !docs.ContainsKey(id);
        docs[id] = (JsonObject)doc.DeepClone();
        return new { _index = index, _id = id, result = created ? "created" : "updated", status = created ? 201 : 200 };
    }

    private JsonObject Search(string index, SortedDictionary<string, JsonObject> docs, JsonObject body, string? scroll)
    {
        var matched = docs.Where(d => Matches(d.Value, body["query"])).ToList();
        if (body["sort"] is JsonArray sort && sort.Count > 0)
        {
            // Only the first sort entry counts, and search_after compares only its first value,
            // whereas Elasticsearch uses every sort key.
            var (field, dir) = sort[0] is JsonObject so ? (so.First().Key, so.First().Value is JsonObject o ? o["order"]?.ToString() : so.First().Value?.ToString()) : (sort[0]!.ToString(), "asc");
            matched = (dir == "desc" ? matched.OrderByDescending(d => Key(d.Value[field])) : matched.OrderBy(d => Key(d.Value[field]))).ToList();
            if (body["search_after"] is JsonArray after && after.Count > 0)
            {
                var a = Key(after[0]);
                matched = matched.Where(d => dir == "desc" ? Key(d.Value[field]).CompareTo(a) < 0 : Key(d.Value[field]).CompareTo(a) > 0).ToList();
            }
            var hitsSorted = matched.Select(d => Hit(index, d.Key, d.Value, new JsonArray(d.Value[field]?.DeepClone()))).ToList();
            return Page(hitsSorted, matched.Count, body, scroll);
        }
        // Aggregations are computed only on this unsorted path, so a sorted search returns none,
        // unlike Elasticsearch.
        return Page(matched.Select(d => Hit(index, d.Key, d.Value, null)).ToList(), matched.Count, body, scroll, docs.Values.Where(v => Matches(v, body["query"])).ToList(), body["aggs"] ?? body["aggregations"]);
    }

    private JsonObject Page(List<JsonObject> hits, int total, JsonObject body, string? scroll, List<JsonObject>? aggDocs = null, JsonNode? aggs = null)
    {
        int from = body["from"]?.GetValue<int>() ?? 0, size = body["size"]?.GetValue<int>() ?? 10;
        var result = new JsonObject
        {
            ["took"] = 1, ["timed_out"] = false,
            ["hits"] = new JsonObject { ["total"] = new JsonObject { ["value"] = total, ["relation"] = "eq" }, ["hits"] = new JsonArray(hits.Skip(from).Take(size).Select(h => (JsonNode)h).ToArray()) },
        };
        if (!string.IsNullOrEmpty(scroll))
        {
            var id = $"scroll{++_nextId}";
            _scrolls[id] = (hits, from + size);
            result["_scroll_id"] = id;
        }
        if (aggs is JsonObject a && aggDocs is not null)
        {
            var outAggs = new JsonObject();
            foreach (var (name, spec) in a)
            {
                var (kind, def) = spec!.AsObject().First();
                var values = aggDocs.Select(d => d[def!["field"]!.ToString()]).Where(v => v is not null).ToList();
                var nums = values.Select(v => double.TryParse(v!.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ? x : double.NaN).Where(x => !double.IsNaN(x)).ToList();
                outAggs[name] = kind switch
                {
                    "avg" => new JsonObject { ["value"] = nums.Count > 0 ? nums.Average() : null },
                    "sum" => new JsonObject { ["value"] = nums.Sum() },
                    "min" => new JsonObject { ["value"] = nums.Count > 0 ? nums.Min() : null },
                    "max" => new JsonObject { ["value"] = nums.Count > 0 ? nums.Max() : null },
                    "value_count" => new JsonObject { ["value"] = values.Count },
                    "terms" => new JsonObject { ["buckets"] = new JsonArray(values.GroupBy(v => v!.ToString()).OrderByDescending(g => g.Count())
                        .Select(g => (JsonNode)new JsonObject { ["key"] = g.Key, ["doc_count"] = g.Count() }).ToArray()) },
                    _ => new JsonObject(),
                };
            }
            result["aggregations"] = outAggs;
        }
        return result;
    }

    private static JsonObject Hit(string index, string id, JsonObject doc, JsonArray? sort)
    {
        var h = new JsonObject { ["_index"] = index, ["_id"] = id, ["_score"] = 1.0, ["_source"] = doc.DeepClone() };
        if (sort is not null) h["sort"] = sort;
        return h;
    }

    private static bool Matches(JsonObject doc, JsonNode? query)
    {
        if (query is not JsonObject q || q.Count == 0 || q.ContainsKey("match_all")) return true;
        var (kind, def) = q.First();
        var (field, want) = def!.AsObject().First();
        var expected = want is JsonObject wo ? (wo["value"] ?? wo["query"])?.ToString() : want?.ToString();
        var actual = doc[field]?.ToString();
        // Term compares the whole value as a string, and match finds any word as a
        // case-insensitive substring, whereas Elasticsearch compares analyzed tokens and rejects
        // unknown query kinds.
        return kind switch
        {
            "term" => actual == expected,
            "match" => actual is not null && expected is not null && expected.Split(' ').Any(t => actual.Contains(t, StringComparison.OrdinalIgnoreCase)),
            _ => false,
        };
    }

    private static IComparable Key(JsonNode? v) =>
        v is JsonValue jv && jv.TryGetValue<double>(out var d) ? d : (IComparable)(v?.ToString() ?? "");

    public async ValueTask DisposeAsync() { await _app.StopAsync(); await _app.DisposeAsync(); }
}
