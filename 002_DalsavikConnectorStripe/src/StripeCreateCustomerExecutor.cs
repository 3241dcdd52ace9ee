/*
 * Creates a Stripe customer from node settings. The settings are read and trimmed, the secret key
 * and email are checked, and optional metadata is parsed; then the step either returns a dry-run
 * result or posts the fields to /v1/customers through StripeApiHelper. Failures before the request
 * use Fail. A failed request uses FailUser with a fixed message, and the helper's ErrorMessage is
 * kept as technical detail.
 */
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using System.Collections.Generic;
using Dalsavik.Core.Engine;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Dalsavik.Connector.Stripe;

public sealed class StripeCreateCustomerExecutor(IHttpClientFactory http) : CapabilityExecutor
{
    public override string ConnectorId  => "stripe";
    public override string CapabilityId => "createCustomer";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var secretKey   = S(node, "secretKey");
        var email       = S(node, "email");
        var name        = S(node, "name");
        var phone       = S(node, "phone");
        var description = S(node, "description");
        var metaJson    = S(node, "metadataJson");

        if (string.IsNullOrWhiteSpace(secretKey)) return Fail(node, "Secret Key is required.");
        if (string.IsNullOrWhiteSpace(email))     return Fail(node, "Email is required.");

        // Metadata is parsed before the dry-run check, so malformed metadata fails even a dry run.
        var (metaEntries, metaErr) = StripeApiHelper.ParseMetadata(metaJson);
        if (metaErr is not null) return Fail(node, metaErr);

        // A dry run stops here and sends no request. It returns a null id and echoes the email and
        // name it was given.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { ok = true, id = (string?)null, email, name, dryRun = true });

        var body = new List<(string, string)>
        {
            ("email", email),
        };
        // Optional fields are sent only when they are non-blank. Email always comes first and
        // metadata entries come last.
        if (!string.IsNullOrWhiteSpace(name))        body.Add(("name", name));
        if (!string.IsNullOrWhiteSpace(phone))       body.Add(("phone", phone));
        if (!string.IsNullOrWhiteSpace(description)) body.Add(("description", description));
        body.AddRange(metaEntries);

        var client = http.CreateClient("stripe");
        var result = await StripeApiHelper.PostAsync(client, secretKey, "/v1/customers", body, ct, S(node, "apiBaseUrl"));

        if (!result.Ok)
            return FailUser(node,
                "Unable to create the Stripe customer. Please verify the secret key and customer details.",
                level: LogLevel.Warning,
                technicalDetail: result.ErrorMessage);

        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
        {
            ok    = true,
            id    = result.Str("id"),
            email = result.Str("email"),
            name  = result.Str("name"),
        });
    }

    private static StepOutcome Fail(NodeInstance n, string msg) =>
        StepOutcome.Fail(n.NodeId, n.NodeType, n.Label, msg);

    /// <summary>
    /// Returns the trimmed setting. fb is used only when the key is missing or its value is null; a
    /// present but blank value yields an empty string.
    /// </summary>
    private static string S(NodeInstance n, string k, string fb = "") =>
        n.Settings.GetValueOrDefault(k)?.ToString()?.Trim() ?? fb;
}
