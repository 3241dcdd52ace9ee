/*
 * Creates a Stripe PaymentIntent. Settings are read and trimmed, the secret key and amount are
 * validated, and optional metadata is parsed. The step then either returns a dry-run result or
 * posts the amount, the currency and any optional fields to /v1/payment_intents via
 * StripeApiHelper. On success, the response's id, client_secret, amount, currency and status are
 * copied into the step output.
 */
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using System.Collections.Generic;
using Dalsavik.Core.Engine;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Dalsavik.Connector.Stripe;

public sealed class StripeCreatePaymentIntentExecutor(IHttpClientFactory http) : CapabilityExecutor
{
    public override string ConnectorId  => "stripe";
    public override string CapabilityId => "createPaymentIntent";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var secretKey   = S(node, "secretKey");
        var amount      = S(node, "amount");
        // The "usd" fallback applies only when the setting is absent or null. A stored blank value
        // stays empty and is still added to the body as currency.
        var currency    = S(node, "currency", "usd");
        var customerId  = S(node, "customerId");
        var description = S(node, "description");
        var metaJson    = S(node, "metadataJson");

        if (string.IsNullOrWhiteSpace(secretKey))
            return Fail(node, "Secret Key is required.");
        // Accepts only whole numbers in the smallest currency unit. "1999" gives 1999. "19.99",
        // "0", "-5" or a value beyond the long range all fail here, before any request.
        if (!long.TryParse(amount, out var amountCents) || amountCents <= 0)
            return Fail(node, "Amount must be a positive integer (smallest currency unit).");

        var (metaEntries, metaErr) = StripeApiHelper.ParseMetadata(metaJson);
        if (metaErr is not null) return Fail(node, metaErr);

        // Validation and metadata parsing have already run at this point, so a dry run reports the
        // parsed amount and currency without contacting Stripe.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { ok = true, id = (string?)null, clientSecret = (string?)null, amount = amountCents, currency, status = "dry-run", dryRun = true });

        var body = new List<(string, string)>
        {
            ("amount",   amountCents.ToString()),
            ("currency", currency),
        };
        // customerId is sent under the Stripe field name "customer", and only when it is
        // non-blank. Metadata entries follow the fixed fields.
        if (!string.IsNullOrWhiteSpace(customerId))  body.Add(("customer", customerId));
        if (!string.IsNullOrWhiteSpace(description)) body.Add(("description", description));
        body.AddRange(metaEntries);

        var client = http.CreateClient("stripe");
        var result = await StripeApiHelper.PostAsync(client, secretKey, "/v1/payment_intents", body, ct, S(node, "apiBaseUrl"));

        if (!result.Ok)
            return FailUser(node,
                "Unable to create the payment intent. Please verify the secret key and payment details.",
                level: LogLevel.Warning,
                technicalDetail: result.ErrorMessage);

        // The output takes amount and currency from the response, not from the input, so it
        // reflects what Stripe recorded.
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
        {
            ok           = true,
            id           = result.Str("id"),
            clientSecret = result.Str("client_secret"),
            amount       = result.Long("amount"),
            currency     = result.Str("currency"),
            status       = result.Str("status"),
        });
    }

    private static StepOutcome Fail(NodeInstance n, string msg) =>
        StepOutcome.Fail(n.NodeId, n.NodeType, n.Label, msg);

    private static string S(NodeInstance n, string k, string fb = "") =>
        n.Settings.GetValueOrDefault(k)?.ToString()?.Trim() ?? fb;
}
