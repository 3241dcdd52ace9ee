// Stand-in for an OpenSearch cluster's REST API, used by the OpenSearch connector (032). Keeps
// indices, documents and index templates in memory and answers the paths the connector calls:
// _cluster/health, PUT/HEAD/DELETE /{index}, /{index}/_stats, _index_template, _doc, _update, _bulk,
// _count and _search (match_all, match, term, terms, range, exists, bool; sort with search_after;
// from/size; terms/avg/sum/min/max/value_count aggregations). Optional HTTP Basic check.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Dalsavik.Stubs.OpenSearchServer;

public sealed class OpenSearchServer : IAsyncDisposable
{
    private sealed class Index
    {
        public Dictionary<string, JsonObject> Docs { get; } = new();
        public JsonNode? Mappings { get; init; }
    }

    private readonly WebApplication _app;
    private readonly object _gate = new();
    private readonly Dictionary<string, Index> _indices = new();
    private int _nextId;
    public Dictionary<string, JsonNode?> Templates { get; } = new();
    public string BaseUrl { get; }
    /// <summary>When set, requests must carry HTTP Basic credentials "user:password".</summary>
    public string? BasicCredentials { get; set; }

    private OpenSearchServer(WebApplication app) { _app = app; BaseUrl = app.Urls.First(); }

    public bool HasIndex(string name) { lock (_gate) return _indices.ContainsKey(name); }
    public JsonObject? GetDocument(string index, string id) { lock (_gate) return _indices.GetValueOrDefault(index)?.Docs.GetValueOrDefault(id); }

    public static async Task<OpenSearchServer> StartAsync(int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        OpenSearchServer? self = null;
        app.Use(async (c, next) =>
        {
            if (self!.BasicCredentials is { } cred &&
                c.Request.Headers.Authorization != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(cred)))
            {
                await Error(401, "security_exception", "missing authentication credentials").ExecuteAsync(c);
                return;
            }
            await next();
        });
        app.MapGet("/_cluster/health", () => self!.Locked(s => Results.Json(new
        {
            cluster_name = "dalsavik-standin", status = "green", number_of_nodes = 1,
            active_shards = s._indices.Count, unassigned_shards = 0,
        })));
        app.MapPut("/_index_template/{name}", async (string name, HttpContext c) =>
        {
            var body = await Body(c);
            if (body?["index_patterns"] is null) return Error(400, "action_request_validation_exception", "index patterns are missing");
            return self!.Locked(s => { s.Templates[name] = body; return Ack(); });
        });
        app.MapDelete("/_index_template/{name}", (string name) => self!.Locked(s =>
            s.Templates.Remove(name) ? Ack() : Error(404, "resource_not_found_exception", $"index template matching [{name}] not found")));
        app.MapMethods("/{index}", ["HEAD"], (string index) => self!.Locked(s => Results.StatusCode(s.Resolve(index) is null ? 404 : 200)));
        app.MapPut("/{index}", async (string index, HttpContext c) =>
        {
            var body = await Body(c);
            return self!.Locked(s =>
            {
                if (s._indices.ContainsKey(index)) return Error(400, "resource_already_exists_exception", $"index [{index}] already exists");
                // Stored index templates are not applied here; OpenSearch merges the settings and
                // mappings of matching templates into a new index.
                s._indices[index] = new Index { Mappings = body?["mappings"]?.DeepClone() };
                return Results.Json(new { acknowledged = true, shards_acknowledged = true, index });
            });
        });
        app.MapDelete("/{index}", (string index) => self!.Locked(s =>
            s._indices.Remove(index) ? Ack() : Missing(index)));
        app.MapGet("/{index}/_stats", (string index) => self!.Locked(s =>
        {
            if (s.Resolve(index) is not { } names) return Missing(index);
            var docs = names.SelectMany(n => s._indices[n].Docs.Values).ToList();
            var bytes = docs.Sum(d => Encoding.UTF8.GetByteCount(d.ToJsonString()));
            var prim = new { docs = new { count = docs.Count }, store = new { size_in_bytes = bytes } };
            return Results.Json(new { _all = new { primaries = prim, total = prim } });
        }));
        app.MapPost("/{index}/_doc", async (string index, HttpContext c) =>
        {
            var doc = await Body(c) as JsonObject;
            return self!.Locked(s => s.Put(index, null, doc));
        });
        app.MapPut("/{index}/_doc/{id}", async (string index, string id, HttpContext c) =>
        {
            var doc = await Body(c) as JsonObject;
            return self!.Locked(s => s.Put(index, id, doc));
        });
        app.MapGet("/{index}/_doc/{id}", (string index, string id) => self!.Locked(s =>
            s._indices.GetValueOrDefault(index)?.Docs.GetValueOrDefault(id) is { } doc
                ? Results.Json(new { _index = index, _id = id, found = true, _source = doc })
                : Results.Json(new { _index = index, _id = id, found = false }, statusCode: 404)));
        app.MapDelete("/{index}/_doc/{id}", (string index, string id) => self!.Locked(s =>
            s._indices.GetValueOrDefault(index)?.Docs.Remove(id) == true
                ? Results.Json(new { _index = index, _id = id, result = "deleted" })
                : Results.Json(new { _index = index, _id = id, result = "not_found" }, statusCode: 404)));
        app.MapPost("/{index}/_update/{id}", async (string index, string id, HttpContext c) =>
        {
            var body = await Body(c);
            return self!.Locked(s =>
            {
                var existing = s._indices.GetValueOrDefault(index)?.Docs.GetValueOrDefault(id);
                if (existing is null)
                {
                    if (body?["doc_as_upsert"]?.GetValue<bool>() != true)
                        return Error(404, "document_missing_exception", $"[{id}]: document missing");
                    s.Put(index, id, body["doc"] as JsonObject);
                    return Results.Json(new { _index = index, _id = id, result = "created" });
                }
                var before = existing.ToJsonString();
                foreach (var (k, v) in (body?["doc"] as JsonObject ?? new JsonObject()).ToList()) existing[k] = v?.DeepClone();
                return Results.Json(new { _index = index, _id = id, result = before == existing.ToJsonString() ? "noop" : "updated" });
            });
        });
        app.MapPost("/{index}/_bulk", async (string index, HttpContext c) =>
        {
            var lines = (await new StreamReader(c.Request.Body).ReadToEndAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries);
            return self!.Locked(s =>
            {
                var items = new JsonArray();
                // Every action is stored as an index of the next line. A delete, which has no
                // source line in OpenSearch, shifts the pairing. A create overwrites instead of
                // failing with 409. An update stores its line whole rather than applying its doc.
                for (var i = 0; i + 1 < lines.Length; i += 2)
                {
                    var action = JsonNode.Parse(lines[i])!.AsObject().First();
                    string? id = action.Value?["_id"]?.GetValue<string>();
                    JsonObject item;
                    try
                    {
                        var doc = JsonNode.Parse(lines[i + 1]) as JsonObject ?? throw new JsonException("document must be an object");
                        id = s.Store(index, id, doc, out var created);
                        item = new JsonObject { ["_index"] = index, ["_id"] = id, ["status"] = created ? 201 : 200, ["result"] = created ? "created" : "updated" };
                    }
                    catch (JsonException ex)
                    {
                        item = new JsonObject { ["_index"] = index, ["_id"] = id, ["status"] = 400, ["error"] = new JsonObject { ["type"] = "mapper_parsing_exception", ["reason"] = ex.Message } };
                    }
                    items.Add(new JsonObject { [action.Key] = item });
                }
                return Results.Text(new JsonObject { ["took"] = 1, ["errors"] = items.Any(x => x!.AsObject().First().Value!["error"] is not null), ["items"] = items }.ToJsonString(), "application/json");
            });
        });
        app.MapPost("/{index}/_count", async (string index, HttpContext c) =>
        {
            var body = await Body(c);
            return self!.Locked(s => s.Resolve(index) is { } names
                ? Results.Json(new { count = s.Matching(names, body?["query"]).Count })
                : Missing(index));
        });
        app.MapPost("/{index}/_search", async (string index, HttpContext c) =>
        {
            var body = await Body(c) ?? new JsonObject();
            return self!.Locked(s => s.Resolve(index) is { } names ? s.Search(names, body) : Missing(index));
        });
        await app.StartAsync();
        self = new OpenSearchServer(app);
        return self;
    }

    public async ValueTask DisposeAsync() { await _app.StopAsync(); await _app.DisposeAsync(); }

    private IResult Locked(Func<OpenSearchServer, IResult> f) { lock (_gate) return f(this); }

    private static async Task<JsonNode?> Body(HttpContext c)
    {
        var text = await new StreamReader(c.Request.Body).ReadToEndAsync();
        return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
    }

    private static IResult Ack() => Results.Json(new { acknowledged = true });
    private static IResult Error(int status, string type, string reason) =>
        Results.Json(new { error = new { type, reason }, status }, statusCode: status);
    private static IResult Missing(string index) => Error(404, "index_not_found_exception", $"no such index [{index}]");

    /// <summary>Concrete names for an index expression (comma list, * wildcards); null if a concrete name is missing.</summary>
    private List<string>? Resolve(string expression)
    {
        var names = new List<string>();
        foreach (var part in expression.Split(','))
        {
            if (part.Contains('*'))
            {
                var rx = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(part).Replace("\\*", ".*") + "$");
                names.AddRange(_indices.Keys.Where(k => rx.IsMatch(k)));
            }
            else if (_indices.ContainsKey(part)) names.Add(part);
            else return null;
        }
        return names.Distinct().ToList();
    }

    private IResult Put(string index, string? id, JsonObject? doc)
    {
        if (doc is null) return Error(400, "parse_exception", "request body is required");
        id = Store(index, id, doc, out var created);
        return Results.Json(new { _index = index, _id = id, result = created ? "created" : "updated" }, statusCode: created ? 201 : 200);
    }

    private string Store(string index, string? id, JsonObject doc, out bool created)
    {
        if (!_indices.TryGetValue(index, out var idx)) _indices[index] = idx = new Index();
        // Generated ids are sequential (doc000001, doc000002, ...), where OpenSearch generates
        // random 20-character ids.
        id ??= $"doc{++_nextId:D6}";
        created = !idx.Docs.ContainsKey(id);
        idx.Docs[id] = (JsonObject)doc.DeepClone();
        return id;
    }

    private List<(string Index, string Id, JsonObject Doc)> Matching(List<string> names, JsonNode? query) =>
        names.SelectMany(n => _indices[n].Docs.Select(d => (n, d.Key, d.Value))).Where(d => Matches(d.Value, query)).ToList();

    private IResult Search(List<string> names, JsonNode body)
    {
        var hits = Matching(names, body["query"]);
        var sorts = (body["sort"] as JsonArray)?.Select(ParseSort).ToList() ?? [];
        // Without a sort, hits keep storage order and every _score is 1.0, where OpenSearch ranks
        // by relevance score.
        IEnumerable<(string Index, string Id, JsonObject Doc)> ordered = hits;
        if (sorts.Count > 0)
        {
            // A missing value compares lowest, so it comes first in ascending order. By default
            // OpenSearch puts documents missing the sort field last in both directions.
            var cmp = Comparer<(string Index, string Id, JsonObject Doc)>.Create((a, b) =>
            {
                foreach (var (field, desc) in sorts)
                {
                    var r = Compare(Field(a.Doc, field), Field(b.Doc, field));
                    if (r != 0) return desc ? -r : r;
                }
                return 0;
            });
            ordered = hits.Order(cmp);
            if (body["search_after"] is JsonArray after)
                ordered = ordered.Where(h => sorts.Select((s, i) => (s, i)).Aggregate(0, (acc, x) =>
                    acc != 0 ? acc : (x.s.Desc ? -1 : 1) * Compare(Field(h.Doc, x.s.Field), after[x.i])) > 0);
        }
        var from = body["from"]?.GetValue<int>() ?? 0;
        var size = body["size"]?.GetValue<int>() ?? 10;
        var page = new JsonArray(ordered.Skip(from).Take(size).Select(h =>
        {
            var hit = new JsonObject { ["_index"] = h.Index, ["_id"] = h.Id, ["_score"] = 1.0, ["_source"] = h.Doc.DeepClone() };
            if (sorts.Count > 0) hit["sort"] = new JsonArray(sorts.Select(s => Field(h.Doc, s.Field)?.DeepClone()).ToArray());
            return (JsonNode)hit;
        }).ToArray());
        // The total is always exact with relation eq; by default OpenSearch stops counting at
        // 10,000 and reports gte.
        var result = new JsonObject
        {
            ["took"] = 1, ["timed_out"] = false,
            ["hits"] = new JsonObject { ["total"] = new JsonObject { ["value"] = hits.Count, ["relation"] = "eq" }, ["hits"] = page },
        };
        if ((body["aggs"] ?? body["aggregations"]) is JsonObject aggs)
            result["aggregations"] = Aggregate(aggs, hits.Select(h => h.Doc).ToList());
        return Results.Text(result.ToJsonString(), "application/json");
    }

    private static (string Field, bool Desc) ParseSort(JsonNode? s) => s switch
    {
        JsonValue v => (v.GetValue<string>(), false),
        JsonObject o => (o.First().Key, (o.First().Value is JsonObject opt ? opt["order"] : o.First().Value)?.GetValue<string>() == "desc"),
        _ => throw new JsonException("bad sort"),
    };

    private static JsonObject Aggregate(JsonObject aggs, List<JsonObject> docs)
    {
        var result = new JsonObject();
        foreach (var (name, spec) in aggs)
        {
            var (kind, opts) = spec!.AsObject().First(kv => kv.Key is not ("aggs" or "aggregations"));
            var field = opts!["field"]!.GetValue<string>();
            var values = docs.Select(d => Field(d, field)).Where(v => v is not null).ToList();
            var numbers = values.Select(v => v!.GetValueKind() == JsonValueKind.Number ? v.GetValue<double>() : (double?)null).OfType<double>().ToList();
            result[name] = kind switch
            {
                "terms" => new JsonObject
                {
                    ["buckets"] = new JsonArray(values.GroupBy(v => v!.ToJsonString()).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
                        .Take(opts["size"]?.GetValue<int>() ?? 10)
                        .Select(g => (JsonNode)new JsonObject { ["key"] = g.First()!.DeepClone(), ["doc_count"] = g.Count() }).ToArray()),
                },
                "avg" => new JsonObject { ["value"] = numbers.Count > 0 ? numbers.Average() : null },
                "sum" => new JsonObject { ["value"] = numbers.Sum() },
                "min" => new JsonObject { ["value"] = numbers.Count > 0 ? numbers.Min() : null },
                "max" => new JsonObject { ["value"] = numbers.Count > 0 ? numbers.Max() : null },
                "value_count" => new JsonObject { ["value"] = values.Count },
                _ => throw new JsonException($"unknown aggregation [{kind}]"),
            };
        }
        return result;
    }

    private static bool Matches(JsonObject doc, JsonNode? query)
    {
        if (query is not JsonObject q || q.Count == 0) return true;
        var (kind, arg) = q.First();
        switch (kind)
        {
            case "match_all": return true;
            case "bool":
                IEnumerable<JsonNode?> Clauses(string k) => arg![k] switch { JsonArray a => a, JsonObject o => [o], _ => [] };
                var should = Clauses("should").ToList();
                return Clauses("must").Concat(Clauses("filter")).All(c => Matches(doc, c))
                    && !Clauses("must_not").Any(c => Matches(doc, c))
                    && (should.Count == 0 || should.Any(c => Matches(doc, c)));
            case "exists": return Field(doc, arg!["field"]!.GetValue<string>()) is not null;
        }
        var (field, spec) = arg!.AsObject().First();
        var value = Field(doc, field);
        switch (kind)
        {
            case "term":
                return Compare(value, spec is JsonObject t ? t["value"] : spec) == 0;
            case "terms":
                return spec!.AsArray().Any(v => Compare(value, v) == 0);
            case "match":
                var wanted = Tokens((spec is JsonObject m ? m["query"] : spec)?.ToString());
                var have = Tokens(value?.ToString());
                return wanted.Any(have.Contains);
            case "range":
                var r = spec!.AsObject();
                return value is not null
                    && (r["gt"] is not { } gt || Compare(value, gt) > 0) && (r["gte"] is not { } gte || Compare(value, gte) >= 0)
                    && (r["lt"] is not { } lt || Compare(value, lt) < 0) && (r["lte"] is not { } lte || Compare(value, lte) <= 0);
            default:
                throw new JsonException($"unknown query [{kind}]");
        }
    }

    private static HashSet<string> Tokens(string? text) =>
        (text ?? "").ToLowerInvariant().Split([' ', ',', '.', ';', ':', '-', '_', '/'], StringSplitOptions.RemoveEmptyEntries).ToHashSet();

    /// <summary>Dotted-path lookup; a trailing ".keyword" names the field itself.</summary>
    private static JsonNode? Field(JsonObject doc, string path)
    {
        JsonNode? node = doc;
        foreach (var part in (path.EndsWith(".keyword") ? path[..^8] : path).Split('.'))
            node = node is JsonObject o ? o[part] : null;
        return node;
    }

    private static int Compare(JsonNode? a, JsonNode? b)
    {
        if (a is null || b is null) return a is null ? (b is null ? 0 : -1) : 1;
        if (a.GetValueKind() == JsonValueKind.Number && b.GetValueKind() == JsonValueKind.Number)
            return a.GetValue<double>().CompareTo(b.GetValue<double>());
        string Text(JsonNode n) => n.GetValueKind() == JsonValueKind.String ? n.GetValue<string>() : n.ToJsonString();
        return string.CompareOrdinal(Text(a), Text(b));
    }
}
