/*
 * Turns a node's settings into a Salesforce Lead. The trimmed settings are checked for instance
 * URL, access token, last name and company. Non-blank standard fields plus optional extra JSON
 * fields are collected into a map, which is either echoed as a simulated preview or posted through
 * SalesforceApiHelper.CreateRecordAsync with object type Lead.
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
/// Creates a Lead in Salesforce via the REST API.
/// </summary>
public sealed class SalesforceCreateLeadExecutor : CapabilityExecutor
{
    /// <summary>
    /// The only state the executor holds; everything else comes from the node on each call.
    /// </summary>
    private readonly IHttpClientFactory _httpFactory;

    public override string ConnectorId  => "salesforce";
    public override string CapabilityId => "createLead";

    public SalesforceCreateLeadExecutor(IHttpClientFactory httpFactory)
    {
        _httpFactory = httpFactory;
    }

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var instanceUrl = S(node, "instanceUrl");
        var accessToken = S(node, "accessToken");
        var apiVersion  = S(node, "apiVersion", "v59.0");

        var firstName  = S(node, "firstName");
        var lastName   = S(node, "lastName");
        var company    = S(node, "company");
        var email      = S(node, "email");
        var phone      = S(node, "phone");
        var leadSource = S(node, "leadSource");
        var extraJson  = S(node, "extraFieldsJson");

        if (string.IsNullOrWhiteSpace(instanceUrl))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Instance URL is required.");
        if (string.IsNullOrWhiteSpace(accessToken))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Access Token is required.");
        // LastName and Company are the only lead fields checked. A node with lastName "Smith",
        // company "Acme" and nothing else produces a map holding just LastName and Company.
        if (string.IsNullOrWhiteSpace(lastName))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Last Name is required for a Salesforce Lead.");
        if (string.IsNullOrWhiteSpace(company))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Company is required for a Salesforce Lead.");

        // Unlike the case executor, no field here is set unconditionally. Every entry goes through
        // SetIfNotEmpty, so the "— none —" lead source (value "") leaves LeadSource out entirely.
        var fields = new Dictionary<string, object>();
        SetIfNotEmpty(fields, "FirstName",   firstName);
        SetIfNotEmpty(fields, "LastName",    lastName);
        SetIfNotEmpty(fields, "Company",     company);
        SetIfNotEmpty(fields, "Email",       email);
        SetIfNotEmpty(fields, "Phone",       phone);
        SetIfNotEmpty(fields, "LeadSource",  leadSource);

        var (extraOk, extraError) = SalesforceApiHelper.MergeExtraFields(extraJson, fields);
        if (!extraOk)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, extraError);

        // Preview still runs validation and the extra-field merge, so it reports the same failures
        // a live run would, without sending a request.
        if (ctx.ExecutionMode == ExecutionMode.Preview)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { ok = true, id = (string?)null, simulated = true,
                      preview = new { instanceUrl, objectType = "Lead", fields } });
        }

        var httpClient = _httpFactory.CreateClient("salesforce");
        var result = await SalesforceApiHelper.CreateRecordAsync(
            httpClient, instanceUrl, accessToken, apiVersion, "Lead", fields, ct);

        // The user sees a fixed message, and the helper's ErrorMessage is passed to FailUser
        // separately with LogLevel.Warning.
        if (!result.Ok)
            return FailUser(node,
                "Unable to create the Salesforce Lead. Please verify the instance URL, access token, and field values.",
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
