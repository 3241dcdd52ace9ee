/*
 * Implements two OpenCart REST steps, each authenticated by an X-Oc-Restadmin-Id header that
 * carries the API key. Both read node settings first and the step input second, check the required
 * values, and in validation mode return a placeholder without any request. The update step sends a
 * PUT with the new quantity. In delta mode it first GETs the product and adds the delta to its
 * current quantity, so two requests run in that order. The read step sends one GET and hands the
 * reply back as the product output.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.ECommerce;

/// <summary>
/// opencart.updateStock
///
/// Updates the stock quantity for a product in OpenCart via the REST API.
/// PUT /api/v1/products/{id} with { "quantity": N }.
///
/// Required node settings:
///   baseUrl     — Storefront root URL, e.g. https://shop.example.com
///   apiKey      — OpenCart API key (sent as X-Oc-Restadmin-Id header)
///   productId   — OpenCart product_id integer
///   quantity    — New stock quantity
///
/// Optional settings:
///   timeoutMs   — HTTP timeout (default 15000)
///   delta       — If "true", adjusts current stock by 'quantity' (default false = absolute)
/// </summary>
public sealed class OpenCartUpdateStockExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "ecommerce";
    public override string CapabilityId => "opencart.updateStock";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var baseUrl   = s.GetValueOrDefault("baseUrl")?.ToString()?.TrimEnd('/');
        var apiKey    = s.GetValueOrDefault("apiKey")?.ToString();
        var timeoutMs = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out var t) ? t : 15000;
        // Only the exact lowercase string "true" turns delta mode on; any other value, including
        // "True", means an absolute update.
        var isDelta   = s.GetValueOrDefault("delta")?.ToString() == "true";

        if (string.IsNullOrWhiteSpace(baseUrl))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "OpenCart: 'baseUrl' is required.");
        if (string.IsNullOrWhiteSpace(apiKey))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "OpenCart: 'apiKey' is required.");

        var input = ResolveInput(node, ctx);
        // Settings take precedence, then the input's productId, then product_id. A blank setting
        // is not null and so stops the chain, which fails the check below.
        var productId = s.GetValueOrDefault("productId")?.ToString()
                        ?? ECommerceHttpHelper.ResolveField(input, "productId")
                        ?? ECommerceHttpHelper.ResolveField(input, "product_id");
        // With no quantity in settings or input, an absolute update fails and a delta update adds
        // zero.
        var quantityStr = s.GetValueOrDefault("quantity")?.ToString()
                          ?? ECommerceHttpHelper.ResolveField(input, "quantity");

        if (string.IsNullOrWhiteSpace(productId))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "OpenCart: 'productId' is required.");
        if (quantityStr is null && !isDelta)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "OpenCart: 'quantity' is required.");
        // Only whole numbers in int range pass, so "5.5", "ten" or "3000000000" fail here.
        // Negative values are accepted, and in delta mode they lower the stock.
        if (!int.TryParse(quantityStr ?? "0", out int quantity))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                $"OpenCart: invalid quantity value: '{quantityStr}'.");

        if (ctx.ExecutionMode == ExecutionMode.Validation)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                platform = "opencart",
                productId, quantity, isDelta, updated = true, validationMode = true
            });

        // This starts as the absolute target. Delta mode replaces it with current plus delta, e.g.
        // current 10 and quantity -3 give 7.
        int finalQuantity = quantity;

        if (isDelta)
        {
            // Fetch current quantity to compute absolute value for delta updates
            var currentUrl = $"{baseUrl}/api/v1/products/{productId}";
            var (fetchOk, _, currentData, fetchError) = await ECommerceHttpHelper.SendAsync(
                "GET", currentUrl, null,
                c => ECommerceHttpHelper.ApplyApiKey(c, "X-Oc-Restadmin-Id", apiKey!),
                timeoutMs, ct);

            if (!fetchOk)
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                    $"OpenCart: failed to read current stock — {fetchError}");

            try
            {
                // The reply is serialized back to text and parsed again, so its fields can be read
                // through JsonDocument whatever object SendAsync returned.
                var json  = JsonSerializer.Serialize(currentData, ECommerceHttpHelper.JsonOpts);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // The quantity is looked for under a "product" wrapper when one is present,
                // otherwise on the root object itself.
                var product = root.TryGetProperty("product", out var p) ? p : root;
                // Both a JSON string such as "12" and a bare number 12 are accepted. A fractional
                // value like 12.5 fails the int parse and takes the else branch.
                if (product.TryGetProperty("quantity", out var qty) &&
                    int.TryParse(qty.ValueKind == JsonValueKind.String ? qty.GetString() : qty.GetRawText(),
                        out int current))
                {
                    // If quantity is absent or not an int, the step fails instead of writing the
                    // delta itself as the stock level.
                    finalQuantity = current + quantity;
                }
                else
                {
                    return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                        "OpenCart: current stock quantity is missing or not an integer.");
                }
            }
            catch (JsonException ex)
            {
                Logger.LogDebug(ex,
                    "[{ConnectorId}.{CapabilityId}] Current quantity parse failed — using delta target.", ConnectorId, CapabilityId);
            }
        }

        var url = $"{baseUrl}/api/v1/products/{productId}";
        // The body carries only the quantity field, holding the absolute level worked out above,
        // whichever mode was used.
        var (ok, statusCode, data, error) = await ECommerceHttpHelper.SendAsync(
            "PUT", url,
            new { quantity = finalQuantity },
            c => ECommerceHttpHelper.ApplyApiKey(c, "X-Oc-Restadmin-Id", apiKey!),
            timeoutMs, ct);

        // The helper's error text is returned as is, without the "OpenCart:" prefix that the other
        // failures carry.
        if (!ok)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, error);

        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
        {
            platform     = "opencart",
            productId,
            quantity     = finalQuantity,
            statusCode,
            data,
            updated      = true
        });
    }
}

/// <summary>
/// opencart.getStockLevel
///
/// Fetches product data from the OpenCart REST API.
///
/// Required node settings:
///   baseUrl     — Storefront root URL
///   apiKey      — OpenCart API key
///   productId   — Product ID
///
/// Outputs: platform ("opencart"), productId, statusCode, product.
/// </summary>
public sealed class OpenCartGetStockExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "ecommerce";
    public override string CapabilityId => "opencart.getStockLevel";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var baseUrl  = s.GetValueOrDefault("baseUrl")?.ToString()?.TrimEnd('/');
        var apiKey   = s.GetValueOrDefault("apiKey")?.ToString();
        var timeoutMs = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out var t) ? t : 15000;
        var input    = ResolveInput(node, ctx);
        // Unlike the update step, only productId is looked up in the input here, not product_id.
        var productId = s.GetValueOrDefault("productId")?.ToString()
                        ?? ECommerceHttpHelper.ResolveField(input, "productId");

        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(apiKey))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "OpenCart: baseUrl and apiKey are required.");
        if (string.IsNullOrWhiteSpace(productId))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "OpenCart: 'productId' is required.");

        // The validation output carries quantity 0, while a real run returns the whole reply as
        // product with no separate quantity field.
        if (ctx.ExecutionMode == ExecutionMode.Validation)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                platform = "opencart",
                productId, quantity = 0, validationMode = true
            });

        var url = $"{baseUrl}/api/v1/products/{productId}";
        var (ok, statusCode, data, error) = await ECommerceHttpHelper.SendAsync(
            "GET", url, null,
            c => ECommerceHttpHelper.ApplyApiKey(c, "X-Oc-Restadmin-Id", apiKey!),
            timeoutMs, ct);

        if (!ok)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                $"OpenCart getStockLevel failed — {error}");

        // No stock figure is extracted; the reply is passed through untouched.
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
        {
            platform  = "opencart",
            productId,
            statusCode,
            product   = data,
            success   = true
        });
    }
}
