/*
 * Runs the HubSpot updateContact step: it reads and trims the node settings and requires a token,
 * a contact key and a non-empty JSON object of properties. The target contact is given either by
 * ID or, when lookupBy is "email", by an email that is first resolved to an ID. In Validate mode
 * it returns the parsed target and properties without any HTTP call. Otherwise it sends the update
 * through HubSpotApiHelper.UpdateObjectAsync and maps the helper result to a step outcome.
 */
using Dalsavik.Connectors.HubSpot;
using Dalsavik.Core.Connectors;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Dalsavik.Connector.HubSpot;

public sealed class HubSpotUpdateContactExecutor(IHttpClientFactory httpFactory)
    : CapabilityExecutor
{
    public override string ConnectorId  => "hubspot";
    public override string CapabilityId => "updateContact";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var accessToken     = S(node, "accessToken");
        // lookupBy defaults to "id"; the later comparison is exact and case-sensitive, so any
        // value other than "email" (including "Email") treats contactId as a record ID.
        var lookupBy        = S(node, "lookupBy", "id");
        var contactIdOrEmail = S(node, "contactId");
        var propertiesJson  = S(node, "propertiesJson");

        if (string.IsNullOrWhiteSpace(accessToken))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Access Token is required.");
        if (string.IsNullOrWhiteSpace(contactIdOrEmail))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Contact ID / Email is required.");
        if (string.IsNullOrWhiteSpace(propertiesJson))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Properties JSON must not be empty.");

        Dictionary<string, object> properties;
        try
        {
            var jsonOpts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // Values deserialize as JsonElement; a literal JSON null is turned into
            // InvalidOperationException so that it reaches its own catch below.
            properties = JsonSerializer.Deserialize<Dictionary<string, object>>(propertiesJson, jsonOpts) ?? throw new InvalidOperationException("Null.");
            // An empty object such as {} parses without error but is rejected here, so no update
            // is ever sent with zero properties.
            if (properties.Count == 0)
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Properties JSON must contain at least one property to update.");
        }
        catch (JsonException ex)
        {
            // Covers syntax errors and JSON that is not an object, e.g. [1,2] or a bare string.
            Logger.LogWarning(ex, "[hubspot.updateContact] Properties JSON parse failed for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Properties JSON is invalid. Check the JSON syntax.");
        }
        catch (InvalidOperationException ex)
        {
            Logger.LogDebug(ex, "[hubspot.updateContact] Properties JSON deserialized to null for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Properties JSON is invalid. Provide at least one property to update.");
        }

        if (ctx.ExecutionMode == Core.Engine.ExecutionMode.Validate)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                success = true,
                dealId = lookupBy == "id" ? contactIdOrEmail : null,
                properties,
                validated = true,
                target = new { lookupBy, contactIdOrEmail },
            });
        }

        var http = httpFactory.CreateClient("hubspot");
        // Optional apiBaseUrl replaces the named client's fixed https://api.hubapi.com.
        if (S(node, "apiBaseUrl") is { Length: > 0 } apiBaseUrl) http.BaseAddress = new Uri(apiBaseUrl);

        string contactId;
        if (lookupBy == "email")
        {
            // The email lookup needs a live HTTP call, so it happens only after the Validate
            // branch; any unsuccessful lookup, not just a missing contact, ends the step here.
            var resolved = await HubSpotApiHelper.ResolveContactIdByEmailAsync(http, accessToken, contactIdOrEmail, ct);
            if (resolved == null)
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                    $"No HubSpot contact found with email '{contactIdOrEmail}'.");
            contactId = resolved;
        }
        else
        {
            contactId = contactIdOrEmail;
        }

        var result = await HubSpotApiHelper.UpdateObjectAsync(http, accessToken, "contacts", contactId, properties, ct);

        // dealId falls back to the target contact ID when the response carries no id.
        return result.Ok
            ? StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                success = true,
                dealId = result.Id ?? contactId,
                properties = result.Properties,
            })
            : FailUser(node,
                "Unable to update the HubSpot contact. Please verify the contact ID and properties.",
                level: Microsoft.Extensions.Logging.LogLevel.Warning,
                technicalDetail: result.ErrorMessage);
    }

    private static string S(NodeInstance n, string key, string fallback = "")
        => n.Settings.GetValueOrDefault(key)?.ToString()?.Trim() ?? fallback;
}
