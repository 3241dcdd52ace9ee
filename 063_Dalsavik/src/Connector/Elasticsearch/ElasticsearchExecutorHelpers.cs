/*
 * Shared machinery for the Elasticsearch capability executors. The executors call
 * ExecuteWithClientAsync, which returns the dry-run payload in dry-run mode. Otherwise it merges
 * device configuration with node settings, maps and validates them into options, creates a client,
 * runs the executor's action and wraps its result in a success outcome. Any exception on that path
 * goes to FailFromException, which turns it into a failed StepOutcome. The other methods read
 * required or defaulted settings and turn node settings or step input into JSON elements and bulk
 * document lists.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using Dalsavik.Connectors.Elasticsearch;
using Dalsavik.Core.Connectors;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Elasticsearch;

internal static class ElasticsearchExecutorHelpers
{
    /// <summary>
    /// Passed to SerializeToElement when a dictionary value from step input is converted to JSON.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Node settings are layered over device configuration in one case-insensitive dictionary, so a
    /// key in both keeps the node's value. For example, device url=A and node URL=B give url=B. A
    /// new dictionary is built on every call.
    /// </summary>
    public static Dictionary<string, object> MergeSettings(NodeInstance node, DeviceInstance device)
    {
        var merged = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in device.Configuration)
        {
            merged[key] = value;
        }

        foreach (var (key, value) in node.Settings)
        {
            merged[key] = value;
        }

        return merged;
    }

    /// <summary>
    /// Maps the merged settings into options and validates them, so a missing url or credential
    /// throws InvalidOperationException before any client exists.
    /// </summary>
    public static ElasticsearchOptions BuildOptions(NodeInstance node, DeviceInstance device)
    {
        var merged = MergeSettings(node, device);
        var options = ElasticsearchSettingsMapper.FromSettings(merged);
        ElasticsearchSettingsMapper.Validate(options);
        return options;
    }

    /// <summary>
    /// Reads only the node's own settings, ignoring device configuration. A null, empty or
    /// whitespace value throws; any other value is returned trimmed, so " logs " becomes "logs".
    /// </summary>
    public static string Require(NodeInstance node, string key)
    {
        var value = node.Settings.GetValueOrDefault(key)?.ToString();
        if (string.IsNullOrWhiteSpace(value))
        { throw new InvalidOperationException($"{key} is required."); }

        return value.Trim();
    }

    /// <summary>
    /// Looks the key up in the merged node-over-device settings. A missing or null value yields
    /// fallback, or an empty string when fallback is null; present values are returned untrimmed.
    /// </summary>
    public static string Get(NodeInstance node, DeviceInstance device, string key, string? fallback = null)
    {
        var merged = MergeSettings(node, device);
        var raw = merged.GetValueOrDefault(key)?.ToString();
        if (raw is null)
        { raw = fallback ?? string.Empty; }

        return raw;
    }

    /// <summary>
    /// Parses the merged value with invariant culture. Absent or non-integer text such as "10.5" or
    /// "ten" returns fallback.
    /// </summary>
    public static int GetInt(NodeInstance node, DeviceInstance device, string key, int fallback = 0)
    {
        var raw = Get(node, device, key);
        return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : fallback;
    }

    /// <summary>
    /// Accepts a seconds suffix or bare milliseconds. "30s" or "30S" gives 30 seconds, "500" gives
    /// 500 ms, and blank or unparsable text such as "2m" gives fallback.
    /// </summary>
    public static TimeSpan ParseInterval(string? raw, TimeSpan fallback)
    {
        if (string.IsNullOrWhiteSpace(raw))
        { return fallback; }

        if (raw.EndsWith("s", StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(raw[..^1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds))
        {
            return TimeSpan.FromSeconds(seconds);
        }

        return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ms)
            ? TimeSpan.FromMilliseconds(ms)
            : fallback;
    }

    public static JsonElement ParseJsonElement(string? raw, string fieldName)
    {
        if (string.IsNullOrWhiteSpace(raw))
        { throw new InvalidOperationException($"{fieldName} JSON is required."); }

        // The root is cloned because the JsonDocument is disposed when the method returns, and its
        // elements cannot be read after that. Malformed text throws JsonException.
        using var doc = JsonDocument.Parse(raw);
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Blank text means no value rather than an error, but non-blank malformed JSON still throws
    /// JsonException.
    /// </summary>
    public static JsonElement? TryParseJsonElement(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        { return null; }

        using var doc = JsonDocument.Parse(raw);
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Tries three sources in order: the named property of an input JSON object, then a non-null
    /// entry of an input dictionary (serialized to JSON), then fallbackJson. For example, input
    /// {"body":{...}} returns the inner object. Input lacking the property falls through to
    /// fallbackJson, which throws when blank.
    /// </summary>
    public static JsonElement ParseJsonFromInput(object? input, string propertyName, string? fallbackJson = null)
    {
        if (input is JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Object &&
                element.TryGetProperty(propertyName, out var nested))
            {
                return nested.Clone();
            }
        }

        if (input is IReadOnlyDictionary<string, object?> dict &&
            dict.TryGetValue(propertyName, out var value) &&
            value is not null)
        {
            return JsonSerializer.SerializeToElement(value, JsonOptions);
        }

        return ParseJsonElement(fallbackJson, propertyName);
    }

    /// <summary>
    /// Takes the array from an input JSON array, then from the documents property of an input
    /// object, then from fallbackJson, in that order. With none of these it throws, and it also
    /// throws when the chosen root is not an array.
    /// </summary>
    public static IReadOnlyList<BulkDocumentItem> ParseBulkDocuments(object? input, string? fallbackJson)
    {
        JsonElement root;
        if (input is JsonElement element && element.ValueKind == JsonValueKind.Array)
        {
            root = element;
        }
        else if (input is JsonElement element2 &&
                 element2.ValueKind == JsonValueKind.Object &&
                 element2.TryGetProperty("documents", out var docsProp))
        {
            root = docsProp;
        }
        else if (!string.IsNullOrWhiteSpace(fallbackJson))
        {
            using var doc = JsonDocument.Parse(fallbackJson);
            root = doc.RootElement.Clone();
        }
        else
        {
            throw new InvalidOperationException("documents array is required.");
        }

        if (root.ValueKind != JsonValueKind.Array)
        { throw new InvalidOperationException("documents must be a JSON array."); }

        var items = new List<BulkDocumentItem>();
        foreach (var entry in root.EnumerateArray())
        {
            string? id = null;
            JsonElement document;
            // An object with a document property is a wrapper whose id sits beside it; any other
            // entry, including scalars, is the document itself. An id must be a JSON string or
            // null, because GetString throws for other kinds; with no id property, Id stays null.
            if (entry.ValueKind == JsonValueKind.Object &&
                entry.TryGetProperty("document", out var wrappedDoc))
            {
                document = wrappedDoc;
                if (entry.TryGetProperty("id", out var idProp))
                { id = idProp.GetString(); }
            }
            else
            {
                document = entry;
                if (entry.ValueKind == JsonValueKind.Object &&
                    entry.TryGetProperty("id", out var idProp))
                {
                    id = idProp.GetString();
                }
            }

            items.Add(new BulkDocumentItem { Id = id, Document = document });
        }

        return items;
    }

    public static StepOutcome Fail(NodeInstance node, string message)
    {
        return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, message);
    }

    /// <summary>
    /// Exception types are checked in sequence and the first match wins, with the two not-found
    /// types tested before the general API exception. An InvalidOperationException passes its own
    /// message through unchanged. The other known types get a fixed user message, sent to
    /// ExecutorOutcomeHelper.FailUser together with the exception.
    /// </summary>
    public static StepOutcome FailFromException(
        CapabilityExecutor executor,
        NodeInstance node,
        Exception ex)
    {
        if (ex is InvalidOperationException)
        { return Fail(node, ex.Message); }

        if (ex is ElasticsearchDocumentNotFoundException)
        {
            return ExecutorOutcomeHelper.FailUser(
                executor.Logger,
                executor.ConnectorId,
                executor.CapabilityId,
                node,
                "The requested document was not found. Check the index and document ID.",
                ex);
        }

        if (ex is ElasticsearchIndexNotFoundException)
        {
            return ExecutorOutcomeHelper.FailUser(
                executor.Logger,
                executor.ConnectorId,
                executor.CapabilityId,
                node,
                "The requested index was not found. Check the index name and try again.",
                ex);
        }

        // Only API exceptions that carry a status code take this branch, with the code cast to
        // HttpStatusCode to build the message. One without a status falls through to the later
        // checks.
        if (ex is ElasticsearchApiException { StatusCode: { } statusCode })
        {
            return ExecutorOutcomeHelper.FailUser(
                executor.Logger,
                executor.ConnectorId,
                executor.CapabilityId,
                node,
                ExecutorOutcomeHelper.HttpUserMessage(
                    (HttpStatusCode)statusCode,
                    "complete the Elasticsearch request"),
                ex);
        }

        if (ex is JsonException)
        {
            return ExecutorOutcomeHelper.FailUser(
                executor.Logger,
                executor.ConnectorId,
                executor.CapabilityId,
                node,
                "Invalid JSON in request settings. Please check your configuration.",
                ex);
        }

        // Where cancellation or a timeout surfaces as TaskCanceledException, it is reported with
        // the same unreachable-cluster message as a network error.
        if (ex is HttpRequestException or TaskCanceledException)
        {
            return ExecutorOutcomeHelper.FailUser(
                executor.Logger,
                executor.ConnectorId,
                executor.CapabilityId,
                node,
                "Unable to reach the Elasticsearch cluster. Please check the connection and try again.",
                ex);
        }

        return ExecutorOutcomeHelper.FailUser(
            executor.Logger,
            executor.ConnectorId,
            executor.CapabilityId,
            node,
            "An unexpected error occurred while processing the Elasticsearch request. Please try again.",
            ex);
    }

    /// <summary>
    /// A dry run is reported as a success outcome carrying the caller's placeholder payload.
    /// </summary>
    public static StepOutcome DryRun(NodeInstance node, object payload)
    {
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, payload);
    }

    /// <summary>
    /// Options building, client creation and the action all run inside one try. So settings errors,
    /// request errors and exceptions from the action become failed outcomes instead of propagating
    /// to the caller.
    /// </summary>
    public static async Task<StepOutcome> ExecuteWithClientAsync(
        CapabilityExecutor executor,
        NodeInstance node,
        DeviceInstance device,
        ExecutionContext ctx,
        Func<ElasticsearchApiClient, Task<object>> action,
        object dryRunPayload,
        CancellationToken ct)
    {
        // Checked before BuildOptions, so a dry run succeeds even when url or credentials are
        // missing.
        if (ctx.ExecutionMode == Dalsavik.Core.Engine.ExecutionMode.DryRun)
        {
            return DryRun(node, dryRunPayload);
        }

        try
        {
            var options = BuildOptions(node, device);
            // The client is disposed when the try block exits, which happens only after the
            // awaited action has finished.
            using var client = ElasticsearchClientHelper.CreateClient(options);
            var payload = await action(client).ConfigureAwait(false);
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, payload);
        }
        catch (Exception ex)
        {
            return FailFromException(executor, node, ex);
        }
    }
}
