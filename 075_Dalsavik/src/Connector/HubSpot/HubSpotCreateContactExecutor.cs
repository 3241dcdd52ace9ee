/*
 * Runs the createContact capability. It reads the node's settings as trimmed strings, fails fast
 * on a blank token or email, builds a HubSpot property map and lets HubSpotApiHelper merge any
 * extra JSON properties. In dry-run mode it stops there and returns the would-be properties;
 * otherwise it posts them through a named HTTP client. Either success result is laid over the
 * node's resolved input by MergePassThrough, so downstream steps see the input's fields plus ok,
 * id and properties.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Connectors.HubSpot;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.HubSpot;

/// <summary>Creates a HubSpot Contact via POST /crm/v3/objects/contacts.</summary>
public sealed class HubSpotCreateContactExecutor(IHttpClientFactory httpFactory) : CapabilityExecutor
{
    public override string ConnectorId  => "hubspot";
    public override string CapabilityId => "createContact";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var token      = S(node, "accessToken");
        var email      = S(node, "email");
        var firstName  = S(node, "firstName");
        var lastName   = S(node, "lastName");
        var phone      = S(node, "phone");
        var company    = S(node, "company");
        var website    = S(node, "website");
        var lifecycle  = S(node, "lifecycleStage");
        var extraRaw   = S(node, "extraPropertiesJson");

        // The token is checked before the email, so a node missing both reports only the token
        // error.
        if (string.IsNullOrWhiteSpace(token))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Access Token is required.");
        if (string.IsNullOrWhiteSpace(email))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Email is required.");

        // Email is always included; the other fields go in under HubSpot's lowercase property
        // names only when non-blank.
        var properties = new Dictionary<string, object?> { ["email"] = email };
        SetIfNotEmpty(properties, "firstname",      firstName);
        SetIfNotEmpty(properties, "lastname",        lastName);
        SetIfNotEmpty(properties, "phone",           phone);
        SetIfNotEmpty(properties, "company",         company);
        SetIfNotEmpty(properties, "website",         website);
        SetIfNotEmpty(properties, "lifecyclestage",  lifecycle);

        // This runs before the dry-run check, so a failed merge fails the step in dry-run mode
        // too.
        var (merged, mergeErr) = HubSpotApiHelper.MergeExtraProperties(extraRaw, properties);
        if (!merged)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, mergeErr);

        var input = ResolveInput(node, ctx);

        // Dry run returns before any HTTP client is created: id is null, properties is the map
        // built above, and __dryRun marks the output.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                MergePassThrough(input, new Dictionary<string, object?>
                {
                    ["ok"]         = true,
                    ["id"]         = null,
                    ["properties"] = properties,
                    ["__dryRun"]   = true,
                }));

        // IHttpClientFactory hands out a new HttpClient per call, so overriding BaseAddress
        // affects only this request. A non-blank apiBaseUrl that is not an absolute URI makes new
        // Uri throw, and the exception leaves ExecuteAsync instead of becoming a Fail outcome.
        var client = httpFactory.CreateClient("hubspot");
        // Optional apiBaseUrl replaces the named client's fixed https://api.hubapi.com.
        if (S(node, "apiBaseUrl") is { Length: > 0 } apiBaseUrl) client.BaseAddress = new Uri(apiBaseUrl);
        var result = await HubSpotApiHelper.CreateObjectAsync(client, token, "contacts", properties, null, ct);

        // On failure the user sees a fixed message, while the helper's ErrorMessage is passed
        // along as technical detail.
        return result.Ok
            ? StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                MergePassThrough(input, new Dictionary<string, object?>
                {
                    ["ok"]         = true,
                    ["id"]         = result.Id,
                    ["properties"] = result.Properties,
                }))
            : FailUser(node, "Unable to create the HubSpot contact. Please verify the access token and contact properties.", technicalDetail: result.ErrorMessage);
    }

    // ── helpers ───────────────────────────────────────────────────────────────

    /// <summary>
    /// Copies all properties from a pass-through JSON-object input dict,
    /// then applies the given result values on top.
    /// </summary>
    private static Dictionary<string, object?> MergePassThrough(
        object? input, Dictionary<string, object?> result)
    {
        if (input is null) return result;
        try
        {
            // A string input is parsed as JSON text as-is. Any other object is first serialized
            // with camelCase names, so a property FirstName arrives as firstName.
            var raw = input is string s ? s
                : System.Text.Json.JsonSerializer.Serialize(
                    input, new System.Text.Json.JsonSerializerOptions
                    { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase });
            using var doc = System.Text.Json.JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
                return result;

            var merged = new Dictionary<string, object?>();
            // Converts each top-level value to a plain value: whole numbers that fit become long
            // (42 → 42L), other numbers become double (2.5), nested objects become a dictionary,
            // and arrays fall to the default arm as their raw JSON text.
            foreach (var prop in doc.RootElement.EnumerateObject())
                merged[prop.Name] = prop.Value.ValueKind switch
                {
                    System.Text.Json.JsonValueKind.String => prop.Value.GetString(),
                    System.Text.Json.JsonValueKind.Number => prop.Value.TryGetInt64(out var l) ? (object?)l : prop.Value.GetDouble(),
                    System.Text.Json.JsonValueKind.True   => true,
                    System.Text.Json.JsonValueKind.False  => false,
                    System.Text.Json.JsonValueKind.Null   => null,
                    System.Text.Json.JsonValueKind.Object => System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object?>>(prop.Value.GetRawText()),
                    _                                      => prop.Value.ToString()
                };
            // Result keys win: input {"id":"x","name":"a"} merged with result id "123" gives id
            // "123" and keeps name "a".
            foreach (var (k, v) in result) merged[k] = v;
            return merged;
        }
        catch { /* non-JSON input — just use result */ }
        // Reached only when parsing or conversion throws, for example on a plain non-JSON string
        // input; the input's fields are then dropped.
        return result;
    }

    /// <summary>
    /// Missing keys and null values become "", and values are trimmed, so whitespace-only settings
    /// read as empty.
    /// </summary>
    private static string S(NodeInstance n, string key) =>
        n.Settings.GetValueOrDefault(key)?.ToString()?.Trim() ?? "";

    private static void SetIfNotEmpty(Dictionary<string, object?> d, string k, string v)
    {
        if (!string.IsNullOrWhiteSpace(v)) d[k] = v;
    }
}
