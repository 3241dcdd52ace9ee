using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalsavik.Connector.OpenSearch;

/// <summary>
/// Calls the OpenSearch REST API over plain HTTP(S) at <see cref="OpenSearchOptions.Url"/>, with the
/// configured authentication. Error answers become <see cref="OpenSearchApiException"/>; a missing
/// document becomes <see cref="OpenSearchDocumentNotFoundException"/>.
/// </summary>
public sealed class OpenSearchApiClient : IDisposable
{
    private readonly OpenSearchOptions _options;
    private readonly HttpClient _http;

    public OpenSearchApiClient(OpenSearchOptions options)
    {
        if (options.AuthenticationType == OpenSearchAuthenticationType.AwsSigV4)
            throw new InvalidOperationException("AwsSigV4 authentication is not supported; use Basic, ApiKey, Bearer or Anonymous.");
        _options = options;

        var handler = new HttpClientHandler();
        if (!string.IsNullOrWhiteSpace(options.CertificateFingerprint))
        {
            var pinned = new string(options.CertificateFingerprint.Where(char.IsAsciiHexDigit).ToArray());
            handler.ServerCertificateCustomValidationCallback = (_, cert, _, _) =>
                cert is not null && string.Equals(cert.GetCertHashString(HashAlgorithmName.SHA256), pinned, StringComparison.OrdinalIgnoreCase);
        }
        else if (options.SkipTlsVerification)
        {
            handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
        }

        _http = new HttpClient(handler) { BaseAddress = new Uri(options.Url.TrimEnd('/') + "/"), Timeout = options.RequestTimeout };
        _http.DefaultRequestHeaders.Authorization = options.AuthenticationType switch
        {
            OpenSearchAuthenticationType.Basic => new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes($"{options.Username}:{options.Password}"))),
            OpenSearchAuthenticationType.ApiKey => new AuthenticationHeaderValue("ApiKey", string.IsNullOrWhiteSpace(options.ApiKeyId)
                ? options.ApiKey
                : Convert.ToBase64String(Encoding.UTF8.GetBytes($"{options.ApiKeyId}:{options.ApiKey}"))),
            OpenSearchAuthenticationType.Bearer => new AuthenticationHeaderValue("Bearer", options.BearerToken),
            _ => null,
        };
    }

    public async Task<ClusterHealthResult> GetClusterHealthAsync(CancellationToken ct)
    {
        var json = (await SendAsync(HttpMethod.Get, "_cluster/health", null, ct))!.Value;
        return new ClusterHealthResult
        {
            ClusterName = Str(json, "cluster_name"),
            Status = Str(json, "status"),
            Nodes = Int(json, "number_of_nodes"),
            ActiveShards = Int(json, "active_shards"),
            UnassignedShards = Int(json, "unassigned_shards"),
        };
    }

    public async Task<GetDocumentResult> GetDocumentAsync(GetDocumentRequest request, CancellationToken ct)
    {
        var json = await SendAsync(HttpMethod.Get, $"{Esc(request.Index)}/_doc/{Esc(request.Id)}", null, ct, request.Index, request.Id);
        return new GetDocumentResult { Id = request.Id, Document = json!.Value.GetProperty("_source").Clone() };
    }

    public async Task<IndexStatisticsResult> GetIndexStatisticsAsync(GetIndexStatisticsRequest request, CancellationToken ct)
    {
        var primaries = (await SendAsync(HttpMethod.Get, $"{Esc(request.Index)}/_stats", null, ct))!.Value
            .GetProperty("_all").GetProperty("primaries");
        return new IndexStatisticsResult
        {
            DocumentCount = primaries.GetProperty("docs").GetProperty("count").GetInt64(),
            StorageMb = primaries.GetProperty("store").GetProperty("size_in_bytes").GetInt64() / (1024.0 * 1024.0),
        };
    }

    public async Task<IndexExistsResult> IndexExistsAsync(IndexExistsRequest request, CancellationToken ct)
    {
        using var response = await SendRawAsync(HttpMethod.Head, Esc(request.Index), null, ct);
        if (response.StatusCode is not (HttpStatusCode.OK or HttpStatusCode.NotFound))
            throw await ApiErrorAsync(response, ct);
        return new IndexExistsResult { Exists = response.StatusCode == HttpStatusCode.OK };
    }

    public async Task<CreateIndexResult> CreateIndexAsync(CreateIndexRequest request, CancellationToken ct)
    {
        var body = new JsonObject();
        if (request.Settings is { } settings) body["settings"] = JsonNode.Parse(settings.GetRawText());
        if (request.Mappings is { } mappings) body["mappings"] = JsonNode.Parse(mappings.GetRawText());
        var json = (await SendAsync(HttpMethod.Put, Esc(request.Index), body.ToJsonString(), ct))!.Value;
        return new CreateIndexResult { Index = request.Index, Acknowledged = Bool(json, "acknowledged") };
    }

    public async Task<IndexTemplateResult> CreateIndexTemplateAsync(CreateIndexTemplateRequest request, CancellationToken ct)
    {
        var json = (await SendAsync(HttpMethod.Put, $"_index_template/{Esc(request.Name)}", request.Template.GetRawText(), ct))!.Value;
        return new IndexTemplateResult { Name = request.Name, Acknowledged = Bool(json, "acknowledged") };
    }

    public async Task<DeleteDocumentResult> DeleteDocumentAsync(DeleteDocumentRequest request, CancellationToken ct)
    {
        var json = (await SendAsync(HttpMethod.Delete, $"{Esc(request.Index)}/_doc/{Esc(request.Id)}", null, ct, request.Index, request.Id))!.Value;
        return new DeleteDocumentResult { Result = Str(json, "result") };
    }

    public async Task<DeleteIndexResult> DeleteIndexAsync(DeleteIndexRequest request, CancellationToken ct)
    {
        var json = (await SendAsync(HttpMethod.Delete, Esc(request.Index), null, ct))!.Value;
        return new DeleteIndexResult { Index = request.Index, Acknowledged = Bool(json, "acknowledged") };
    }

    public async Task<IndexTemplateResult> DeleteIndexTemplateAsync(DeleteIndexTemplateRequest request, CancellationToken ct)
    {
        var json = (await SendAsync(HttpMethod.Delete, $"_index_template/{Esc(request.Name)}", null, ct))!.Value;
        return new IndexTemplateResult { Name = request.Name, Acknowledged = Bool(json, "acknowledged") };
    }

    public async Task<ExecuteQueryDslResult> ExecuteQueryDslAsync(ExecuteQueryDslRequest request, CancellationToken ct)
    {
        var json = (await SendAsync(HttpMethod.Post, $"{Esc(request.Index)}/_search", request.Body.GetRawText(), ct))!.Value;
        return new ExecuteQueryDslResult
        {
            Hits = Hits(json),
            TotalHits = Total(json),
            Aggregations = json.TryGetProperty("aggregations", out var aggs) ? aggs.Clone() : null,
        };
    }

    public async Task<IndexDocumentResult> IndexDocumentAsync(IndexDocumentRequest request, CancellationToken ct)
    {
        var path = string.IsNullOrWhiteSpace(request.Id) ? $"{Esc(request.Index)}/_doc" : $"{Esc(request.Index)}/_doc/{Esc(request.Id)}";
        var json = (await SendAsync(string.IsNullOrWhiteSpace(request.Id) ? HttpMethod.Post : HttpMethod.Put, path, request.Document.GetRawText(), ct))!.Value;
        return new IndexDocumentResult { Id = Str(json, "_id"), Index = Str(json, "_index"), Result = Str(json, "result") };
    }

    public async Task<BulkIndexResult> BulkIndexAsync(BulkIndexRequest request, CancellationToken ct)
    {
        var ndjson = new StringBuilder();
        foreach (var item in request.Documents)
        {
            var action = string.IsNullOrWhiteSpace(item.Id) ? new JsonObject() : new JsonObject { ["_id"] = item.Id };
            ndjson.Append(new JsonObject { ["index"] = action }.ToJsonString()).Append('\n');
            ndjson.Append(item.Document.GetRawText()).Append('\n');
        }

        var json = (await SendAsync(HttpMethod.Post, $"{Esc(request.Index)}/_bulk", ndjson.ToString(), ct, contentType: "application/x-ndjson"))!.Value;
        int ok = 0, failed = 0;
        var errors = new List<string>();
        foreach (var entry in json.GetProperty("items").EnumerateArray())
        {
            var result = entry.EnumerateObject().First().Value;
            if (result.TryGetProperty("error", out var error))
            {
                failed++;
                errors.Add($"{Str(result, "_id")}: {(error.ValueKind == JsonValueKind.Object ? Str(error, "reason") : error.ToString())}");
            }
            else ok++;
        }
        return new BulkIndexResult { Successful = ok, Failed = failed, Errors = errors };
    }

    public async Task<AggregateDataResult> AggregateDataAsync(AggregateDataRequest request, CancellationToken ct)
    {
        var body = new JsonObject { ["size"] = 0, ["aggs"] = JsonNode.Parse(request.Aggregation.GetRawText()) };
        if (request.Query is { } query) body["query"] = JsonNode.Parse(query.GetRawText());
        var json = (await SendAsync(HttpMethod.Post, $"{Esc(request.Index)}/_search", body.ToJsonString(), ct))!.Value;
        return new AggregateDataResult
        {
            Aggregations = json.TryGetProperty("aggregations", out var aggs) ? aggs.Clone() : JsonDocument.Parse("{}").RootElement.Clone(),
        };
    }

    public async Task<SearchDocumentsResult> SearchDocumentsAsync(SearchDocumentsRequest request, CancellationToken ct)
    {
        JsonElement json;
        if (!string.IsNullOrWhiteSpace(request.ScrollId))
        {
            var scrollBody = new JsonObject { ["scroll_id"] = request.ScrollId, ["scroll"] = string.IsNullOrWhiteSpace(request.Scroll) ? "1m" : request.Scroll };
            json = (await SendAsync(HttpMethod.Post, "_search/scroll", scrollBody.ToJsonString(), ct))!.Value;
        }
        else
        {
            var body = new JsonObject { ["from"] = request.From, ["size"] = request.Size };
            if (request.Query is { } query) body["query"] = JsonNode.Parse(query.GetRawText());
            if (request.SearchAfter is { } after)
            {
                body.Remove("from");
                body["search_after"] = JsonNode.Parse(after.GetRawText());
            }
            var path = $"{Esc(request.Index)}/_search" + (string.IsNullOrWhiteSpace(request.Scroll) ? "" : $"?scroll={Uri.EscapeDataString(request.Scroll)}");
            json = (await SendAsync(HttpMethod.Post, path, body.ToJsonString(), ct))!.Value;
        }

        return new SearchDocumentsResult
        {
            TotalHits = Total(json),
            Documents = Hits(json),
            ScrollId = json.TryGetProperty("_scroll_id", out var sid) ? sid.GetString() : null,
            NextSearchAfter = LastSort(json),
        };
    }

    public async Task<UpdateDocumentResult> UpdateDocumentAsync(UpdateDocumentRequest request, CancellationToken ct)
    {
        var body = new JsonObject { ["doc"] = JsonNode.Parse(request.Document.GetRawText()), ["doc_as_upsert"] = request.Upsert };
        var json = (await SendAsync(HttpMethod.Post, $"{Esc(request.Index)}/_update/{Esc(request.Id)}", body.ToJsonString(), ct, request.Index, request.Id))!.Value;
        return new UpdateDocumentResult { Result = Str(json, "result") };
    }

    public async Task<AlertEvaluationResult> EvaluateAlertAsync(AlertEvaluationRequest request, CancellationToken ct)
    {
        var body = request.Query is { } query ? new JsonObject { ["query"] = JsonNode.Parse(query.GetRawText()) }.ToJsonString() : "{}";
        var count = (await SendAsync(HttpMethod.Post, $"{Esc(request.Index)}/_count", body, ct))!.Value.GetProperty("count").GetInt64();
        return new AlertEvaluationResult { Count = count, ThresholdExceeded = count > request.CountGreaterThan };
    }

    /// <summary>Documents sorted ascending on the sort field, after the previous page's sort values.</summary>
    public async Task<PollNewDocumentsResult> PollNewDocumentsAsync(PollNewDocumentsRequest request, CancellationToken ct)
    {
        var body = new JsonObject
        {
            ["size"] = request.Size,
            ["sort"] = new JsonArray(new JsonObject { [request.SortField] = "asc" }),
        };
        if (request.Query is { } query) body["query"] = JsonNode.Parse(query.GetRawText());
        if (request.AfterSort is { } after) body["search_after"] = JsonNode.Parse(after.GetRawText());
        var json = (await SendAsync(HttpMethod.Post, $"{Esc(request.Index)}/_search", body.ToJsonString(), ct))!.Value;
        return new PollNewDocumentsResult { Documents = Hits(json), NextAfterSort = LastSort(json) };
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Sends and parses a JSON answer. A 404 on a document path (index and id given) throws
    /// <see cref="OpenSearchDocumentNotFoundException"/>; other error statuses throw
    /// <see cref="OpenSearchApiException"/>.
    /// </summary>
    private async Task<JsonElement?> SendAsync(HttpMethod method, string path, string? body, CancellationToken ct,
        string? docIndex = null, string? docId = null, string contentType = "application/json")
    {
        using var response = await SendRawAsync(method, path, body, ct, contentType);
        if (response.StatusCode == HttpStatusCode.NotFound && docId is not null)
            throw new OpenSearchDocumentNotFoundException(docIndex!, docId);
        if (!response.IsSuccessStatusCode)
            throw await ApiErrorAsync(response, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        if (string.IsNullOrWhiteSpace(text)) return null;
        using var doc = JsonDocument.Parse(text);
        return doc.RootElement.Clone();
    }

    /// <summary>Retries connection failures and 429/502/503/504 answers with exponential backoff, up to MaxRetryAttempts.</summary>
    private async Task<HttpResponseMessage> SendRawAsync(HttpMethod method, string path, string? body, CancellationToken ct,
        string contentType = "application/json")
    {
        for (var attempt = 0; ; attempt++)
        {
            using var request = new HttpRequestMessage(method, path);
            if (body is not null) request.Content = new StringContent(body, Encoding.UTF8, contentType);
            var retry = attempt < _options.MaxRetryAttempts;
            try
            {
                var response = await _http.SendAsync(request, ct);
                if (!retry || (int)response.StatusCode is not (429 or 502 or 503 or 504)) return response;
                response.Dispose();
            }
            catch (HttpRequestException) when (retry) { }
            await Task.Delay(_options.RetryBaseDelay * Math.Pow(2, attempt), ct);
        }
    }

    private static async Task<OpenSearchApiException> ApiErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var text = await response.Content.ReadAsStringAsync(ct);
        string? type = null, reason = null;
        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
            {
                type = Str(error, "type");
                reason = Str(error, "reason");
            }
        }
        catch (JsonException) { }
        return new OpenSearchApiException(
            $"OpenSearch returned {(int)response.StatusCode}{(reason is { Length: > 0 } ? ": " + reason : ".")}", (int)response.StatusCode, type);
    }

    private static IReadOnlyList<SearchHit> Hits(JsonElement json) =>
        json.GetProperty("hits").GetProperty("hits").EnumerateArray().Select(h => new SearchHit
        {
            Id = Str(h, "_id"),
            Index = Str(h, "_index"),
            Score = h.TryGetProperty("_score", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetDouble() : null,
            Document = h.TryGetProperty("_source", out var src) ? src.Clone() : default,
        }).ToList();

    private static long Total(JsonElement json)
    {
        var total = json.GetProperty("hits").GetProperty("total");
        return total.ValueKind == JsonValueKind.Number ? total.GetInt64() : total.GetProperty("value").GetInt64();
    }

    private static JsonElement? LastSort(JsonElement json)
    {
        var hits = json.GetProperty("hits").GetProperty("hits");
        var count = hits.GetArrayLength();
        return count > 0 && hits[count - 1].TryGetProperty("sort", out var sort) ? sort.Clone() : null;
    }

    private static string Esc(string segment) => Uri.EscapeDataString(segment);
    private static string Str(JsonElement e, string name) => e.TryGetProperty(name, out var v) ? v.ToString() : string.Empty;
    private static int Int(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.TryGetInt32(out var i) ? i : 0;
    private static bool Bool(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
}
