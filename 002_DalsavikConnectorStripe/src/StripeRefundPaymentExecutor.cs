/*
 * Refunds a Stripe PaymentIntent, fully or in part. It checks the secret key and the PaymentIntent
 * ID and turns an optional amount into a positive long. In a real run it then posts
 * payment_intent, any amount and any reason to /v1/refunds through StripeApiHelper; a dry run
 * returns the parsed values instead. A failed request becomes a FailUser outcome, with the
 * helper's error kept as technical detail.
 */
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using System.Collections.Generic;
using Dalsavik.Core.Engine;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Dalsavik.Connector.Stripe;

public sealed class StripeRefundPaymentExecutor(IHttpClientFactory http) : CapabilityExecutor
{
    public override string ConnectorId  => "stripe";
    public override string CapabilityId => "refundPayment";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var secretKey   = S(node, "secretKey");
        var paymentIntentId = S(node, "paymentIntentId");
        var amount      = S(node, "amount");
        var reason      = S(node, "reason");

        if (string.IsNullOrWhiteSpace(secretKey))       return Fail(node, "Secret Key is required.");
        if (string.IsNullOrWhiteSpace(paymentIntentId)) return Fail(node, "Payment Intent ID is required.");

        // Stays null when amount is blank, and then no amount field is sent, which the settings
        // help text describes as a full refund. "500" sends amount=500, while "0" or "abc" fails
        // the step.
        long? amountCents = null;
        if (!string.IsNullOrWhiteSpace(amount))
        {
            if (!long.TryParse(amount, out var a) || a <= 0)
                return Fail(node, "Amount must be a positive integer when specified.");
            amountCents = a;
        }

        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { ok = true, id = (string?)null, amount = amountCents, status = "dry-run", paymentIntentId, dryRun = true });

        // payment_intent is always the first field in the body.
        var body = new List<(string, string)> { ("payment_intent", paymentIntentId) };
        if (amountCents.HasValue) body.Add(("amount", amountCents.Value.ToString()));
        // The reason option "— none —" has an empty value, so it is skipped here and no reason is
        // sent.
        if (!string.IsNullOrWhiteSpace(reason)) body.Add(("reason", reason));

        var client = http.CreateClient("stripe");
        var result = await StripeApiHelper.PostAsync(client, secretKey, "/v1/refunds", body, ct, S(node, "apiBaseUrl"));

        if (!result.Ok)
            return FailUser(node,
                "Unable to refund the payment. Please verify the secret key and payment intent ID.",
                level: LogLevel.Warning,
                technicalDetail: result.ErrorMessage);

        // The output falls back to the requested paymentIntentId when the response has no
        // payment_intent value. amount comes from the response, so a full refund still reports the
        // refunded total.
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
        {
            ok              = true,
            id              = result.Str("id"),
            amount          = result.Long("amount"),
            status          = result.Str("status"),
            paymentIntentId = result.Str("payment_intent") ?? paymentIntentId,
        });
    }

    private static StepOutcome Fail(NodeInstance n, string msg) =>
        StepOutcome.Fail(n.NodeId, n.NodeType, n.Label, msg);

    private static string S(NodeInstance n, string k, string fb = "") =>
        n.Settings.GetValueOrDefault(k)?.ToString()?.Trim() ?? fb;
}
