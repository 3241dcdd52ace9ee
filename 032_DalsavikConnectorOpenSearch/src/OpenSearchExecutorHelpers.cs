/*
 * Shared plumbing for the OpenSearch executors. ExecuteWithClientAsync returns early for dry runs.
 * Otherwise it builds validated options from merged device and node settings, creates a client for
 * that one call, runs the executor's action and wraps the result as a success. Any exception
 * raised while building options, creating the client or running the action goes through
 * FailFromException, which maps each exception type to a failed outcome. The remaining members
 * turn loosely typed setting values into strings, integers, intervals and JsonElements, and they
 * throw InvalidOperationException for missing input so it surfaces as a plain failure message.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.OpenSearch;

internal static class OpenSearchExecutorHelpers
{
    /// <summary>
    /// Used when ParseJsonFromInput serializes dictionary values into JsonElements.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Node settings are copied after device configuration, so a node key overrides the device key.
    /// The dictionary ignores case, so device "Url" is overridden by node "url".
    /// </summary>
    public static Dictionary<string, object> MergeSettings(
        NodeInstance node,
        DeviceInstance device)
    {
        var merged = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var kvp in device.Configuration)
        {
            merged[kvp.Key] = kvp.Value;
        }

        foreach (var kvp in node.Settings)
        {
            merged[kvp.Key] = kvp.Value;
        }

        return merged;
    }

    /// <summary>
    /// Validate runs on the mapped options, and anything it throws is caught by
    /// ExecuteWithClientAsync.
    /// </summary>
    public static OpenSearchOptions BuildOptions(NodeInstance node, DeviceInstance device)
    {
        var options = OpenSearchSettingsMapper.FromSettings(MergeSettings(node, device));
        OpenSearchSettingsMapper.Validate(options);
        return options;
    }

    /// <summary>
    /// Reads node settings only, unlike Get, which merges in device configuration. A null, empty or
    /// whitespace value throws, and any other value is trimmed, so "  logs " becomes "logs".
    /// </summary>
    public static string Require(NodeInstance node, string key)
    {
        var value = node.Settings.GetValueOrDefault(key)?.ToString();
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException($"{key} is required.");
        }

        return value.Trim();
    }

    /// <summary>
    /// Builds a fresh merged dictionary on every call. The fallback applies only when the key is
    /// absent or its value is null; a present empty string is returned as is.
    /// </summary>
    public static string Get(
        NodeInstance node,
        DeviceInstance device,
        string key,
        string? fallback = null)
    {
        var merged = MergeSettings(node, device);
        var value = merged.GetValueOrDefault(key)?.ToString();
        return value ?? fallback ?? string.Empty;
    }

    public static int GetInt(
        NodeInstance node,
        DeviceInstance device,
        string key,
        int fallback = 0)
    {
        // Parsing uses the invariant culture. "12" gives 12, while "", "12.5" or "1,000" give the
        // fallback.
        return int.TryParse(Get(node, device, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : fallback;
    }

    /// <summary>
    /// "30s" gives 30 seconds, "5m" gives 5 minutes and a bare "1500" gives 1500 ms. Suffixes are
    /// case-sensitive. "500ms" ends in 's', but "500m" fails to parse, so it falls through every
    /// branch to the fallback.
    /// </summary>
    public static TimeSpan ParseInterval(string? raw, TimeSpan fallback)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return fallback;
        }

        if (raw.EndsWith('s')
            && int.TryParse(raw[..^1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds))
        {
            return TimeSpan.FromSeconds(seconds);
        }

        if (raw.EndsWith('m')
            && int.TryParse(raw[..^1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes))
        {
            return TimeSpan.FromMinutes(minutes);
        }

        return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ms)
            ? TimeSpan.FromMilliseconds(ms)
            : fallback;
    }

    /// <summary>
    /// Blank input throws InvalidOperationException naming the field. Malformed text throws
    /// JsonException from Parse, which FailFromException reports as invalid JSON.
    /// </summary>
    public static JsonElement ParseJsonElement(string? raw, string fieldName)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            throw new InvalidOperationException($"{fieldName} JSON is required.");
        }

        using var document = JsonDocument.Parse(raw);
        // Clone is needed because the using declaration disposes the JsonDocument that backs
        // RootElement when the method returns.
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Returns null only for blank input, and malformed JSON still throws JsonException.
    /// </summary>
    public static JsonElement? TryParseJsonElement(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        using var document = JsonDocument.Parse(raw);
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Tries the sources in order: a JSON object that has the property, then a dictionary entry
    /// that is not null, then fallbackJson. A JsonElement without the property falls through to
    /// fallbackJson, which throws if blank.
    /// </summary>
    public static JsonElement ParseJsonFromInput(object? input, string propertyName, string? fallbackJson = null)
    {
        if (input is JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Object
                && element.TryGetProperty(propertyName, out var nested))
            {
                return nested.Clone();
            }
        }

        if (input is IReadOnlyDictionary<string, object?> dict
            && dict.TryGetValue(propertyName, out var dictValue)
            && dictValue is not null)
        {
            return JsonSerializer.SerializeToElement(dictValue, JsonOptions);
        }

        return ParseJsonElement(fallbackJson, propertyName);
    }

    /// <summary>
    /// Accepts a bare JSON array, an object with a "documents" property, or fallback JSON text, in
    /// that order of preference.
    /// </summary>
    public static IReadOnlyList<BulkDocumentItem> ParseBulkDocuments(object? input, string? fallbackJson)
    {
        JsonElement documentsElement;

        if (input is JsonElement inputElement
            && inputElement.ValueKind == JsonValueKind.Array)
        {
            documentsElement = inputElement;
        }
        else if (input is JsonElement inputElement2
                 && inputElement2.ValueKind == JsonValueKind.Object
                 && inputElement2.TryGetProperty("documents", out var docsElement))
        {
            documentsElement = docsElement;
        }
        else if (!string.IsNullOrWhiteSpace(fallbackJson))
        {
            using var doc = JsonDocument.Parse(fallbackJson);
            // Cloned before the using block disposes doc.
            documentsElement = doc.RootElement.Clone();
        }
        else
        {
            throw new InvalidOperationException("documents array is required.");
        }

        // Catches a "documents" property or fallback text that parsed to something other than an
        // array.
        if (documentsElement.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidOperationException("documents must be a JSON array.");
        }

        var items = new List<BulkDocumentItem>();
        foreach (var item in documentsElement.EnumerateArray())
        {
            string? id = null;
            JsonElement document;

            // {"id":"1","document":{...}} stores the inner document under id "1". Any other item
            // is stored whole, with its top-level "id" read but left inside the body. GetString
            // throws InvalidOperationException if id is neither a string nor null.
            if (item.ValueKind == JsonValueKind.Object
                && item.TryGetProperty("document", out var docElement))
            {
                document = docElement;
                if (item.TryGetProperty("id", out var idElement))
                {
                    id = idElement.GetString();
                }
            }
            else
            {
                document = item;
                if (item.ValueKind == JsonValueKind.Object
                    && item.TryGetProperty("id", out var idElement))
                {
                    id = idElement.GetString();
                }
            }

            items.Add(new BulkDocumentItem
            {
                Id = id,
                Document = document
            });
        }

        return items;
    }

    public static StepOutcome Fail(NodeInstance node, string message)
    {
        return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, message);
    }

    public static StepOutcome FailFromException(
        CapabilityExecutor executor,
        NodeInstance node,
        Exception ex)
    {
        // Arms are tested top to bottom. InvalidOperationException messages reach the user
        // directly through Fail, while the other arms log through FailUser with fixed wording. An
        // OpenSearchApiException without a status code falls to the default arm.
        // TaskCanceledException, including one caused by ct, is reported as an unreachable
        // cluster.
        return ex switch
        {
            InvalidOperationException => Fail(node, ex.Message),
            OpenSearchDocumentNotFoundException =>
                ExecutorOutcomeHelper.FailUser(
                    executor.Logger, executor.ConnectorId, executor.CapabilityId, node,
                    userMessage: "The requested document was not found. Check the index and document ID.",
                    ex: ex),
            OpenSearchApiException api when api.StatusCode is not null =>
                ExecutorOutcomeHelper.FailUser(
                    executor.Logger, executor.ConnectorId, executor.CapabilityId, node,
                    userMessage: ExecutorOutcomeHelper.HttpUserMessage(
                        (HttpStatusCode)api.StatusCode.Value, "complete the OpenSearch request"),
                    ex: ex),
            JsonException =>
                ExecutorOutcomeHelper.FailUser(
                    executor.Logger, executor.ConnectorId, executor.CapabilityId, node,
                    userMessage: "Invalid JSON in request settings. Please check your configuration.",
                    ex: ex),
            HttpRequestException or TaskCanceledException =>
                ExecutorOutcomeHelper.FailUser(
                    executor.Logger, executor.ConnectorId, executor.CapabilityId, node,
                    userMessage: "Unable to reach the OpenSearch cluster. Please check the connection and try again.",
                    ex: ex),
            _ => ExecutorOutcomeHelper.FailUser(
                executor.Logger, executor.ConnectorId, executor.CapabilityId, node,
                userMessage: "An unexpected error occurred while processing the OpenSearch request. Please try again.",
                ex: ex)
        };
    }

    /// <summary>
    /// Dry runs count as successes, with the executor's fixed payload as output.
    /// </summary>
    public static StepOutcome DryRun(NodeInstance node, object payload)
    {
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, payload);
    }

    public static async Task<StepOutcome> ExecuteWithClientAsync(
        CapabilityExecutor executor,
        NodeInstance node,
        DeviceInstance device,
        ExecutionContext ctx,
        Func<OpenSearchApiClient, Task<object>> action,
        object? dryRunPayload,
        CancellationToken ct)
    {
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            // Returns before options are built, so invalid or missing connection settings do not
            // fail a dry run.
            return DryRun(node, dryRunPayload!);
        }

        try
        {
            var options = BuildOptions(node, device);
            // The client lives only for this call and is disposed after the awaited action
            // finishes or throws.
            using var client = OpenSearchClientHelper.CreateClient(options);
            var result = await action(client).ConfigureAwait(false);
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, result);
        }
        catch (Exception ex)
        {
            return FailFromException(executor, node, ex);
        }
    }
}
