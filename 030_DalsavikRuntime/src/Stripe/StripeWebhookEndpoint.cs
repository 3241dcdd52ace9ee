/*
 * Registers a POST endpoint that buffers the request body, requires a Stripe-Signature header and
 * then tries that signature against the secret of each active configuration in turn. Each
 * configuration whose signature and event filter both pass gets a dispatch keyed by its workflow
 * id, and the response reports how many dispatches were accepted.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Dalsavik.Connector.Stripe;

namespace Dalsavik.Runtime.Stripe;

/// <summary>
/// Maps <c>POST /webhooks/stripe</c> in the headless runtime.
/// </summary>
public static class StripeWebhookEndpoint
{
    public const string Route = "/webhooks/stripe";

    public static void Map(WebApplication app)
    {
        app.MapPost(Route, async (
            HttpContext httpCtx,
            IStripeTriggerConfigProvider configs,
            IStripeWebhookDispatcher dispatcher,
            CancellationToken ct) =>
        {
            // The body is kept as raw bytes because the signature is validated over those exact
            // bytes, while the string copy is only used for JSON parsing.
            using var ms = new System.IO.MemoryStream();
            await httpCtx.Request.Body.CopyToAsync(ms, ct);
            var rawBytes = ms.ToArray();
            var rawBody  = System.Text.Encoding.UTF8.GetString(rawBytes);

            var sigHeader = httpCtx.Request.Headers["Stripe-Signature"].ToString();
            if (string.IsNullOrWhiteSpace(sigHeader))
                return Results.BadRequest("Missing Stripe-Signature header.");

            var active   = await configs.GetActiveConfigurationsAsync(ct);
            var accepted = 0;

            foreach (var cfg in active)
            {
                if (!StripeSignatureValidator.IsValid(rawBytes, sigHeader, cfg.WebhookSigningSecret, 300))
                    continue;

                // Parsing happens only after a signature matches, and it is repeated for each
                // matching configuration; a signed body that is not JSON ends the request with
                // 400.
                var parsed = StripeSignatureValidator.ParseEventBody(rawBody);
                if (parsed is null)
                    return Results.BadRequest("Request body is not valid JSON.");

                if (!StripeSignatureValidator.PassesEventFilter(parsed.EventType, cfg.EventTypeFilter))
                    continue;

                if (dispatcher.Dispatch(cfg.WorkflowId.ToString(), parsed))
                    accepted++;
            }

            // Returns 200 even when no configuration matched, in which case workflowsTriggered is
            // 0.
            return Results.Ok(new { accepted = true, workflowsTriggered = accepted });
        })
        .WithName("StripeWebhook")
        .WithTags("Webhooks")
        .ExcludeFromDescription();
    }
}
