/*
 * Runs the HubSpot createDeal step: it reads and trims the node settings, checks that the token,
 * name and stage are present, and builds a property map. It then merges any optional extra JSON
 * properties into that map. In Validate mode it returns the map without sending it; otherwise it
 * posts the map through HubSpotApiHelper.CreateObjectAsync. A failed setting check or invalid
 * extra JSON ends the step before any HTTP client is created.
 */
using Dalsavik.Connectors.HubSpot;
using Dalsavik.Core.Connectors;
using Microsoft.Extensions.Logging;

namespace Dalsavik.Connector.HubSpot;

public sealed class HubSpotCreateDealExecutor(IHttpClientFactory httpFactory)
    : CapabilityExecutor
{
    public override string ConnectorId  => "hubspot";
    public override string CapabilityId => "createDeal";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var accessToken = S(node, "accessToken");
        var dealName    = S(node, "dealName");
        var dealStage   = S(node, "dealStage");
        // pipeline falls back to "default" only when the setting is missing or null; a present but
        // blank value trims to an empty string and is sent as is.
        var pipeline    = S(node, "pipeline", "default");
        var amount      = S(node, "amount");
        var closeDate   = S(node, "closeDate");
        var contactId   = S(node, "associatedContactId");
        var extraJson   = S(node, "extraPropertiesJson");

        if (string.IsNullOrWhiteSpace(accessToken))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Access Token is required.");
        if (string.IsNullOrWhiteSpace(dealName))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Deal Name is required.");
        if (string.IsNullOrWhiteSpace(dealStage))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Deal Stage is required.");

        var properties = new Dictionary<string, object>
        {
            ["dealname"] = dealName,
            ["dealstage"] = dealStage,
            ["pipeline"] = pipeline,
        };
        // amount and closedate are added only when non-blank, so an empty setting leaves the key
        // out instead of sending an empty string.
        SetIfNotEmpty(properties, "amount", amount);
        SetIfNotEmpty(properties, "closedate", closeDate);

        // This runs before the Validate check, so malformed extra JSON fails in both modes; extra
        // keys overwrite entries with the same name, such as dealname.
        var (extraOk, extraErr) = HubSpotApiHelper.MergeExtraProperties(extraJson, properties);
        if (!extraOk)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, extraErr);

        if (ctx.ExecutionMode == Core.Engine.ExecutionMode.Validate)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                success = true,
                dealId = (string?)null,
                properties,
                associatedContactId = string.IsNullOrWhiteSpace(contactId) ? null : contactId,
                validated = true,
            });
        }

        var http = httpFactory.CreateClient("hubspot");
        // Optional apiBaseUrl replaces the named client's fixed https://api.hubapi.com.
        if (S(node, "apiBaseUrl") is { Length: > 0 } apiBaseUrl) http.BaseAddress = new Uri(apiBaseUrl);
        var result = await HubSpotApiHelper.CreateObjectAsync(http, accessToken, "deals",
            properties, string.IsNullOrWhiteSpace(contactId) ? null : contactId, ct);

        // On success the output carries the properties echoed back in HubSpot's response, not the
        // map that was sent.
        return result.Ok
            ? StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                success = true,
                dealId = result.Id,
                properties = result.Properties,
            })
            : FailUser(node,
                "Unable to create the HubSpot deal. Please verify the access token and deal properties.",
                level: LogLevel.Warning,
                technicalDetail: result.ErrorMessage);
    }

    /// <summary>
    /// A missing or null setting gives the fallback; any other value is turned to text and trimmed,
    /// e.g. "  Q3 deal " becomes "Q3 deal".
    /// </summary>
    private static string S(NodeInstance n, string key, string fallback = "")
        => n.Settings.GetValueOrDefault(key)?.ToString()?.Trim() ?? fallback;
    private static void SetIfNotEmpty(Dictionary<string, object> d, string k, string v)
    { if (!string.IsNullOrWhiteSpace(v)) d[k] = v; }
}
