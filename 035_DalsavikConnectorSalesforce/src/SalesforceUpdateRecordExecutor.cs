/*
 * Applies a partial update to one Salesforce record whose object type and ID come from node
 * settings. It reads and trims the settings, checks five required values, and parses fieldsJson
 * into a name-to-value map that must be a non-empty JSON object. The map is then either echoed as
 * a simulated preview or sent through SalesforceApiHelper.UpdateRecordAsync. On success the result
 * echoes the objectType and recordId from the settings, not values read from the response.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;
using ExecutionMode = Dalsavik.Core.Engine.ExecutionMode;

namespace Dalsavik.Connector.Salesforce;

/// <summary>
/// Updates any Salesforce SObject record (Lead, Contact, Account, Case, Opportunity, etc.)
/// by ID via PATCH. Object type, record ID, and field values are all parameterisable.
/// </summary>
public sealed class SalesforceUpdateRecordExecutor : CapabilityExecutor
{
    private readonly IHttpClientFactory _httpFactory;

    public override string ConnectorId  => "salesforce";
    public override string CapabilityId => "updateRecord";

    public SalesforceUpdateRecordExecutor(IHttpClientFactory httpFactory)
    {
        _httpFactory = httpFactory;
    }

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var instanceUrl = S(node, "instanceUrl");
        var accessToken = S(node, "accessToken");
        var apiVersion  = S(node, "apiVersion", "v59.0");

        var objectType  = S(node, "objectType");
        var recordId    = S(node, "recordId");
        var fieldsJson  = S(node, "fieldsJson");

        if (string.IsNullOrWhiteSpace(instanceUrl))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Instance URL is required.");
        if (string.IsNullOrWhiteSpace(accessToken))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Access Token is required.");
        if (string.IsNullOrWhiteSpace(objectType))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Object Type is required (e.g. Lead, Contact).");
        if (string.IsNullOrWhiteSpace(recordId))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Record ID is required.");
        // There is no extra-fields merge here: fieldsJson is the whole payload, so it must be
        // present.
        if (string.IsNullOrWhiteSpace(fieldsJson))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Fields JSON must not be empty.");

        // Deserialize the fields payload — allow string, number, boolean, null values.
        Dictionary<string, object?> fields;
        try
        {
            // With System.Text.Json, values typed as object deserialize as JsonElement, so nested
            // objects and arrays are accepted too; nothing here checks value types. The literal
            // JSON null makes Deserialize return null, which is turned into an
            // InvalidOperationException so that it reaches its own catch below.
            fields = JsonSerializer.Deserialize<Dictionary<string, object?>>(fieldsJson,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? throw new InvalidOperationException("Deserialized to null.");
        }
        catch (JsonException ex)
        {
            // Malformed JSON, or a root that is not an object such as [1] or "text", ends up here.
            // The log entry keeps the parser detail, while the user gets a generic syntax message.
            Logger.LogWarning(ex,
                "[salesforce.updateRecord] Fields JSON parse failed for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Fields JSON is invalid. Check the JSON syntax.");
        }
        catch (InvalidOperationException ex)
        {
            // Reached when the input is the literal null; logged only at Debug level.
            Logger.LogDebug(ex,
                "[salesforce.updateRecord] Fields JSON deserialized to null for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Fields JSON is invalid. Provide at least one field to update.");
        }

        // "{}" parses to an empty map and is rejected here, so no update is sent without fields.
        if (fields.Count == 0)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Fields JSON must contain at least one field to update.");

        // The preview repeats recordId and objectType both at the top level and inside preview,
        // giving the live success shape plus simulated.
        if (ctx.ExecutionMode == ExecutionMode.Preview)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { ok = true, recordId, objectType, simulated = true,
                      preview = new { instanceUrl, objectType, recordId, fields } });
        }

        var httpClient = _httpFactory.CreateClient("salesforce");
        var result = await SalesforceApiHelper.UpdateRecordAsync(
            httpClient, instanceUrl, accessToken, apiVersion, objectType, recordId, fields, ct);

        if (!result.Ok)
            return FailUser(node,
                "Unable to update the Salesforce record. Please verify the instance URL, access token, and field values.",
                null, LogLevel.Warning, result.ErrorMessage);

        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
            new { ok = true, recordId, objectType });
    }

    /// <summary>
    /// Same trimming reader as the create executors; apiVersion falls back to v59.0 only when the
    /// setting is absent or null.
    /// </summary>
    private static string S(NodeInstance n, string key, string fallback = "") =>
        n.Settings.GetValueOrDefault(key)?.ToString()?.Trim() ?? fallback;
}
