using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Elastic.Clients.Elasticsearch;
using Elastic.Transport;
using HttpMethod = Elastic.Transport.HttpMethod;

namespace Dalsavik.Connectors.Elasticsearch;

/// <summary>
/// Base of the errors the API client raises.
/// </summary>
public class ElasticsearchException(string message) : Exception(message);

/// <summary>
/// Talks to one cluster (Url or CloudId) through the Elasticsearch client's transport, which applies
/// the authentication, certificate fingerprint / TLS check, retries and request timeout from the
/// options; the REST bodies are built and read as JSON here.
/// </summary>
public sealed class ElasticsearchApiClient : IDisposable
{
    private readonly ElasticsearchClient _client;

    public ElasticsearchApiClient(ElasticsearchOptions options)
    {
        // A CloudId selects the cloud constructor with an API key (empty when unset). Otherwise
        // Url must be set, since new Uri throws on null.
        var settings = !string.IsNullOrWhiteSpace(options.CloudId)
            ? new ElasticsearchClientSettings(options.CloudId, new ApiKey(options.ApiKey ?? string.Empty))
            : new ElasticsearchClientSettings(new Uri(options.Url));
        ElasticsearchAuthenticationConfigurator.Apply(settings, options);
        if (!string.IsNullOrWhiteSpace(options.CertificateFingerprint))
            settings.CertificateFingerprint(options.CertificateFingerprint);
        if (options.SkipTlsVerification)
            settings.ServerCertificateValidationCallback(CertificateValidations.AllowAll);
        // A negative MaxRetryAttempts is clamped to 0 retries.
        settings.MaximumRetries(Math.Max(0, options.MaxRetryAttempts));
        settings.RequestTimeout(options.RequestTimeout);
        _client = new ElasticsearchClient(settings);
    }

    public async Task<IndexDocumentResult> IndexDocumentAsync(IndexDocumentRequest request, CancellationToken ct)
    {
        // With no id, POST lets the server assign one. With an id, PUT creates or replaces that
        // document.
        var root = string.IsNullOrEmpty(request.Id)
            ? await SendAsync(HttpMethod.POST, $"/{E(request.Index)}/_doc", request.Document.GetRawText(), ct)
            : await SendAsync(HttpMethod.PUT, $"/{E(request.Index)}/_doc/{E(request.Id)}", request.Document.GetRawText(), ct);
        return new IndexDocumentResult { Id = Str(root, "_id"), Index = Str(root, "_index"), Result = Str(root, "result") };
    }

    public async Task<GetDocumentResult> GetDocumentAsync(GetDocumentRequest request, CancellationToken ct)
    {
        // Passing index and id lets a 404 become DocumentNotFound or IndexNotFound instead of a
        // generic API error.
        var root = await SendAsync(HttpMethod.GET, $"/{E(request.Index)}/_doc/{E(request.Id)}", null, ct, request.Index, request.Id);
        return new GetDocumentResult { Id = Str(root, "_id"), Index = Str(root, "_index"), Document = root.GetProperty("_source").Clone() };
    }

    public async Task<UpdateDocumentResult> UpdateDocumentAsync(UpdateDocumentRequest request, CancellationToken ct)
    {
        // With doc_as_upsert true, the partial document is inserted when the id does not exist
        // yet.
        var body = new JsonObject { ["doc"] = JsonNode.Parse(request.Document.GetRawText()), ["doc_as_upsert"] = request.Upsert };
        var root = await SendAsync(HttpMethod.POST, $"/{E(request.Index)}/_update/{E(request.Id)}", body.ToJsonString(), ct, request.Index, request.Id);
        return new UpdateDocumentResult { Result = Str(root, "result") };
    }

    public async Task<DeleteDocumentResult> DeleteDocumentAsync(DeleteDocumentRequest request, CancellationToken ct)
    {
        var root = await SendAsync(HttpMethod.DELETE, $"/{E(request.Index)}/_doc/{E(request.Id)}", null, ct, request.Index, request.Id);
        return new DeleteDocumentResult { Result = Str(root, "result") };
    }

    public async Task<SearchDocumentsResult> SearchDocumentsAsync(SearchDocumentsRequest request, CancellationToken ct)
    {
        JsonElement root;
        if (!string.IsNullOrEmpty(request.ScrollId))
        {
            // A scroll continuation ignores Index, From, Size and Query. Only the cursor and the
            // keep-alive (default "1m") are sent.
            var scroll = new JsonObject { ["scroll"] = request.Scroll ?? "1m", ["scroll_id"] = request.ScrollId };
            root = await SendAsync(HttpMethod.POST, "/_search/scroll", scroll.ToJsonString(), ct);
        }
        else
        {
            var body = new JsonObject { ["from"] = request.From, ["size"] = request.Size };
            if (request.Query is { } q) body["query"] = JsonNode.Parse(q.GetRawText());
            // The scroll parameter is added only when Scroll is set. Only then does the response
            // carry a _scroll_id for the next page.
            var path = $"/{E(request.Index)}/_search" + (string.IsNullOrEmpty(request.Scroll) ? "" : $"?scroll={Uri.EscapeDataString(request.Scroll)}");
            root = await SendAsync(HttpMethod.POST, path, body.ToJsonString(), ct, request.Index);
        }
        return new SearchDocumentsResult
        {
            TotalHits = Total(root),
            Documents = Hits(root),
            ScrollId = root.TryGetProperty("_scroll_id", out var sid) ? sid.GetString() : null,
        };
    }

    public async Task<ExecuteRawQueryResult> ExecuteRawQueryAsync(ExecuteRawQueryRequest request, CancellationToken ct)
    {
        var root = await SendAsync(HttpMethod.POST, $"/{E(request.Index)}/_search", request.Body.GetRawText(), ct, request.Index);
        return new ExecuteRawQueryResult
        {
            Hits = Hits(root),
            TotalHits = Total(root),
            Aggregations = root.TryGetProperty("aggregations", out var aggs) ? aggs.Clone() : null,
            Raw = root.Clone(),
        };
    }

    public async Task<BulkIndexResult> BulkIndexAsync(BulkIndexRequest request, CancellationToken ct)
    {
        var ndjson = new StringBuilder();
        foreach (var doc in request.Documents)
        {
            var action = new JsonObject { ["_index"] = request.Index };
            if (!string.IsNullOrEmpty(doc.Id)) action["_id"] = doc.Id;
            // Bulk NDJSON: an action line, then the source line, each ending in '\n', including
            // the last one.
            ndjson.Append(new JsonObject { ["index"] = action }.ToJsonString()).Append('\n');
            ndjson.Append(doc.Document.GetRawText()).Append('\n');
        }
        var root = await SendAsync(HttpMethod.POST, "/_bulk", ndjson.ToString(), ct);
        var errors = new List<string>();
        int ok = 0;
        // A successful bulk call can still contain failed items, so each item is checked on its
        // own.
        foreach (var item in root.GetProperty("items").EnumerateArray())
        {
            // Each item is an object with a single key naming the action ("index"), whose value
            // holds the outcome.
            var result = item.EnumerateObject().First().Value;
            if (result.TryGetProperty("error", out var err))
                errors.Add($"{Str(result, "_id")}: {(err.TryGetProperty("reason", out var r) ? r.GetString() : err.ToString())}");
            else ok++;
        }
        return new BulkIndexResult { Successful = ok, Failed = errors.Count, Errors = errors };
    }

    public async Task<AggregateDataResult> AggregateDataAsync(AggregateDataRequest request, CancellationToken ct)
    {
        // size 0 returns no hits, only the aggregations.
        var body = new JsonObject { ["size"] = 0, ["aggs"] = JsonNode.Parse(request.Aggregation.GetRawText()) };
        if (request.Query is { } q) body["query"] = JsonNode.Parse(q.GetRawText());
        var root = await SendAsync(HttpMethod.POST, $"/{E(request.Index)}/_search", body.ToJsonString(), ct, request.Index);
        // With no aggregations in the response, an empty object is returned instead of null.
        return new AggregateDataResult { Aggregations = root.TryGetProperty("aggregations", out var aggs) ? aggs.Clone() : JsonDocument.Parse("{}").RootElement };
    }

    public async Task<CreateIndexResult> CreateIndexAsync(CreateIndexRequest request, CancellationToken ct)
    {
        var body = new JsonObject();
        if (request.Mappings is { } m) body["mappings"] = JsonNode.Parse(m.GetRawText());
        if (request.Settings is { } s) body["settings"] = JsonNode.Parse(s.GetRawText());
        var root = await SendAsync(HttpMethod.PUT, $"/{E(request.Index)}", body.ToJsonString(), ct);
        return new CreateIndexResult { Index = request.Index, Acknowledged = root.TryGetProperty("acknowledged", out var a) && a.GetBoolean() };
    }

    public async Task<DeleteIndexResult> DeleteIndexAsync(DeleteIndexRequest request, CancellationToken ct)
    {
        var root = await SendAsync(HttpMethod.DELETE, $"/{E(request.Index)}", null, ct, request.Index);
        return new DeleteIndexResult { Index = request.Index, Acknowledged = root.TryGetProperty("acknowledged", out var a) && a.GetBoolean() };
    }

    /// <summary>Next page of documents sorted ascending by SortField, after the sort values of the last poll.</summary>
    public async Task<PollNewDocumentsResult> PollNewDocumentsAsync(PollNewDocumentsRequest request, CancellationToken ct)
    {
        var body = new JsonObject
        {
            ["size"] = request.Size,
            ["sort"] = new JsonArray(new JsonObject { [request.SortField] = "asc" }),
        };
        if (request.Query is { } q) body["query"] = JsonNode.Parse(q.GetRawText());
        if (request.AfterSort is { } after) body["search_after"] = JsonNode.Parse(after.GetRawText());
        var root = await SendAsync(HttpMethod.POST, $"/{E(request.Index)}/_search", body.ToJsonString(), ct, request.Index);
        var hits = root.GetProperty("hits").GetProperty("hits");
        JsonElement? next = null;
        // The cursor is the sort values of the last hit. An empty page keeps the caller's cursor,
        // so the next poll resumes at the same point instead of restarting.
        if (hits.GetArrayLength() > 0 && hits[hits.GetArrayLength() - 1].TryGetProperty("sort", out var sort)) next = sort.Clone();
        return new PollNewDocumentsResult { Documents = Hits(root), NextAfterSort = next ?? request.AfterSort };
    }

    public async Task<ClusterHealthResult> GetClusterHealthAsync(CancellationToken ct)
    {
        var root = await SendAsync(HttpMethod.GET, "/_cluster/health", null, ct);
        // A missing field reads as 0.
        int I(string name) => root.TryGetProperty(name, out var v) ? v.GetInt32() : 0;
        return new ClusterHealthResult
        {
            ClusterName = Str(root, "cluster_name"), Status = Str(root, "status"), NumberOfNodes = I("number_of_nodes"),
            ActiveShards = I("active_shards"), RelocatingShards = I("relocating_shards"), UnassignedShards = I("unassigned_shards"),
        };
    }

    /// <summary>
    /// Sends one request; a 404 becomes DocumentNotFound (when a document id is given and the index
    /// exists) or IndexNotFound, any other failure an ElasticsearchApiException.
    /// </summary>
    private async Task<JsonElement> SendAsync(HttpMethod method, string path, string? body, CancellationToken ct,
        string? index = null, string? id = null)
    {
        var response = await _client.Transport.RequestAsync<StringResponse>(method, path,
            body is null ? null : PostData.String(body), ct).ConfigureAwait(false);
        var status = response.ApiCallDetails.HttpStatusCode;
        // default has ValueKind Undefined, so an empty or unparsable body fails the Object check
        // below and is reported as an error.
        JsonElement root = default;
        if (!string.IsNullOrEmpty(response.Body))
        {
            try { root = JsonDocument.Parse(response.Body).RootElement; }
            catch (JsonException) { }
        }
        string? errorType = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.Object
            && err.TryGetProperty("type", out var t) ? t.GetString() : null;
        // The 404 mapping applies only when an index is given. index_not_found is checked first so
        // that a missing index is not reported as a missing document. Any other 404 without an id
        // falls through to ElasticsearchApiException.
        if (status == 404 && index is not null)
        {
            if (errorType == "index_not_found_exception") throw new ElasticsearchIndexNotFoundException(index);
            if (id is not null) throw new ElasticsearchDocumentNotFoundException(index, id);
        }
        // A null status means no HTTP response arrived. A non-object body counts as a failure even
        // with a 2xx status.
        if (status is null || status >= 300 || root.ValueKind != JsonValueKind.Object)
        {
            // The reason comes from error.reason, else the error element as text, else the
            // transport exception message, else "no response".
            var reason = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out var e2)
                ? (e2.ValueKind == JsonValueKind.Object && e2.TryGetProperty("reason", out var r) ? r.GetString() : e2.ToString())
                : response.ApiCallDetails.OriginalException?.Message;
            throw new ElasticsearchApiException($"Elasticsearch request {method} {path} failed: {reason ?? "no response"}", status, errorType);
        }
        return root;
    }

    private static IReadOnlyList<SearchHit> Hits(JsonElement root) =>
        root.GetProperty("hits").GetProperty("hits").EnumerateArray().Select(h => new SearchHit
        {
            Id = Str(h, "_id"),
            Index = Str(h, "_index"),
            Score = h.TryGetProperty("_score", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetDouble() : null,
            Document = h.TryGetProperty("_source", out var src) ? src.Clone() : JsonDocument.Parse("{}").RootElement,
        }).ToList();

    private static long Total(JsonElement root)
    {
        var total = root.GetProperty("hits").GetProperty("total");
        // total is either a bare number or an object holding it under "value".
        return total.ValueKind == JsonValueKind.Number ? total.GetInt64() : total.GetProperty("value").GetInt64();
    }

    /// <summary>
    /// A missing property gives an empty string. For a non-string value, ToString gives its raw
    /// JSON text.
    /// </summary>
    private static string Str(JsonElement e, string name) => e.TryGetProperty(name, out var v) ? v.ToString() : string.Empty;

    /// <summary>
    /// Escapes a single path segment so '/' or '?' in an index or id cannot change the route; "a/b"
    /// becomes "a%2Fb".
    /// </summary>
    private static string E(string segment) => Uri.EscapeDataString(segment);

    public void Dispose() => (_client.Transport as IDisposable)?.Dispose();
}
