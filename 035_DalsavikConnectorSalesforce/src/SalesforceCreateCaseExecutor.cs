/*
 * Turns a node's settings into a Salesforce Case. It reads and trims the settings, requires an
 * instance URL, an access token and a subject, builds a field map and merges in optional extra
 * JSON fields. It then either returns a simulated result in preview mode or calls
 * SalesforceApiHelper.CreateRecordAsync with object type Case.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;
using ExecutionMode = Dalsavik.Core.Engine.ExecutionMode;

namespace Dalsavik.Connector.Salesforce;

/// <summary>
/// Creates a Case (support ticket) in Salesforce via the REST API.
/// </summary>
public sealed class SalesforceCreateCaseExecutor : CapabilityExecutor
{
    private readonly IHttpClientFactory _httpFactory;

    public override string ConnectorId  => "salesforce";
    public override string CapabilityId => "createCase";

    public SalesforceCreateCaseExecutor(IHttpClientFactory httpFactory)
    {
        _httpFactory = httpFactory;
    }

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var instanceUrl = S(node, "instanceUrl");
        var accessToken = S(node, "accessToken");
        var apiVersion  = S(node, "apiVersion", "v59.0");

        var subject     = S(node, "subject");
        var description = S(node, "description");
        var accountId   = S(node, "accountId");
        var contactId   = S(node, "contactId");
        // These fallbacks apply only when the setting is absent or null. A stored blank value
        // trims to "" and is sent as is, because Subject, Priority and Status are always put into
        // the map.
        var priority    = S(node, "priority",  "Medium");
        var status      = S(node, "status",    "New");
        var extraJson   = S(node, "extraFieldsJson");

        // Checks run in this order and stop at the first failure, so a node missing both URL and
        // token reports only the URL.
        if (string.IsNullOrWhiteSpace(instanceUrl))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Instance URL is required.");
        if (string.IsNullOrWhiteSpace(accessToken))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Access Token is required.");
        if (string.IsNullOrWhiteSpace(subject))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Subject is required for a Salesforce Case.");

        var fields = new Dictionary<string, object>
        {
            ["Subject"]  = subject,
            ["Priority"] = priority,
            ["Status"]   = status
        };
        // Optional fields are added only when non-blank, so an unset Account ID leaves AccountId
        // out of the request instead of sending an empty string.
        SetIfNotEmpty(fields, "Description", description);
        SetIfNotEmpty(fields, "AccountId",   accountId);
        SetIfNotEmpty(fields, "ContactId",   contactId);

        // The merge runs after the standard fields are set and before the preview branch. An
        // invalid extraFieldsJson therefore fails the step even in preview, and the preview shows
        // the merged map.
        var (extraOk, extraError) = SalesforceApiHelper.MergeExtraFields(extraJson, fields);
        if (!extraOk)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, extraError);

        // Returns before any HTTP client is created, with a null id and simulated set to true.
        if (ctx.ExecutionMode == ExecutionMode.Preview)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { ok = true, id = (string?)null, simulated = true,
                      preview = new { instanceUrl, objectType = "Case", fields } });
        }

        var httpClient = _httpFactory.CreateClient("salesforce");
        var result = await SalesforceApiHelper.CreateRecordAsync(
            httpClient, instanceUrl, accessToken, apiVersion, "Case", fields, ct);

        // The user sees a fixed message; the helper's ErrorMessage goes to FailUser as a separate
        // argument with LogLevel.Warning, not into that text.
        if (!result.Ok)
            return FailUser(node,
                "Unable to create the Salesforce Case. Please verify the instance URL, access token, and field values.",
                null, LogLevel.Warning, result.ErrorMessage);

        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
            new { ok = true, id = result.Id, errors = (object[]?)null });
    }

    private static string S(NodeInstance n, string key, string fallback = "") =>
        n.Settings.GetValueOrDefault(key)?.ToString()?.Trim() ?? fallback;

    private static void SetIfNotEmpty(Dictionary<string, object> d, string k, string v)
    {
        if (!string.IsNullOrWhiteSpace(v)) d[k] = v;
    }
}
