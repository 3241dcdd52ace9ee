/*
 * Runs two workflow steps against the WooCommerce REST products endpoint: one writes a product's
 * stock quantity and the other reads it. Both steps read connection settings from the node. They
 * take product id and SKU from settings first and from upstream input second. In Replay mode they
 * return a fixed result before any network call; otherwise they send requests through
 * ECommerceHttpHelper.SendAsync with basic auth built from the consumer key and secret. The
 * updater can make up to three calls, in this order: a SKU lookup when no product id is known, a
 * GET of the current stock in delta mode, then the PUT.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.ECommerce;

// ── WooCommerce — Update Stock ────────────────────────────────────────────────
// Settings: siteUrl, consumerKey, consumerSecret, productId (int), sku, quantity, delta, timeoutMs.
// If productId is empty and sku is set, looks up the product by SKU first.

public sealed class WooCommerceStockExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "ecommerce";
    public override string CapabilityId => "woocommerce.updateStock";

    /// <summary>
    /// Every validation or HTTP problem becomes a failed StepOutcome carrying a "WooCommerce"
    /// message, so callers read the outcome rather than catch exceptions for these cases.
    /// </summary>
    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance? device, ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;

        // Site URL — strip any trailing slash so we can safely append path segments
        var siteUrl = s.GetValueOrDefault("siteUrl")?.ToString()?.TrimEnd('/');
        var ck      = s.GetValueOrDefault("consumerKey")?.ToString();
        var cs      = s.GetValueOrDefault("consumerSecret")?.ToString();
        // A missing or non-numeric timeoutMs falls back to 15000 ms, and the same value applies to
        // each of the up to three requests.
        var timeout = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out var ms) ? ms : 15_000;

        if (string.IsNullOrWhiteSpace(siteUrl))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "WooCommerce: 'siteUrl' is required.");

        if (string.IsNullOrWhiteSpace(ck) || string.IsNullOrWhiteSpace(cs))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "WooCommerce: consumerKey and consumerSecret are required.");

        // Upstream data can supply productId and quantity as an alternative to static settings
        var input = ResolveInput(node, ctx);

        // Static settings take precedence over upstream input. For the product id, the input keys
        // "productId" and then "product_id" are tried in that order.
        var productId    = s.GetValueOrDefault("productId")?.ToString()
                         ?? ECommerceHttpHelper.ResolveField(input, "productId")
                         ?? ECommerceHttpHelper.ResolveField(input, "product_id");
        var sku          = s.GetValueOrDefault("sku")?.ToString()
                         ?? ECommerceHttpHelper.ResolveField(input, "sku");
        var qtyStr       = s.GetValueOrDefault("quantity")?.ToString()
                         ?? ECommerceHttpHelper.ResolveField(input, "quantity");
        // Only the exact string "true" turns on delta mode; any other value means the quantity is
        // the absolute stock level.
        var isDelta      = s.GetValueOrDefault("delta")?.ToString() == "true";

        // With no quantity, an absolute update fails rather than setting stock to zero, and a
        // delta update adds zero.
        if (qtyStr is null && !isDelta)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "WooCommerce: 'quantity' is required.");
        // In delta mode a missing quantity parses as "0", so the PUT rewrites the current stock
        // unchanged. Negative values such as "-3" parse and are used to decrease stock in delta
        // mode.
        if (!int.TryParse(qtyStr ?? "0", out var quantity))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                $"WooCommerce: invalid quantity value: '{qtyStr}'.");

        var baseApi = $"{siteUrl}/wp-json/wc/v3/products";

        // Replay runs after settings validation but before the SKU lookup, so a replay with only a
        // SKU reports productId as null.
        if (ctx.ExecutionMode == ExecutionMode.Replay)
        {
            var replayResult = new
            {
                source          = "woocommerce",
                productId,
                sku,
                stockQuantity   = quantity,
                delta           = isDelta,
                manageStock     = true,
                updated         = true,
            };
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, replayResult);
        }

        // Resolve productId from SKU when not supplied directly
        if (string.IsNullOrWhiteSpace(productId) && !string.IsNullOrWhiteSpace(sku))
        {
            // The SKU is URL-escaped so spaces or reserved characters survive in the query, for
            // example "AB 12" becomes "AB%2012".
            var lookupUrl = $"{baseApi}?sku={Uri.EscapeDataString(sku)}";
            var (lok, _, lookupBody, lookupErr) = await ECommerceHttpHelper.SendAsync(
                "GET", lookupUrl, null,
                c => ECommerceHttpHelper.ApplyBasicAuth(c, ck, cs),
                timeout, ct);

            if (!lok)
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                    $"WooCommerce: SKU lookup failed — {lookupErr}");

            try
            {
                // The response body is serialized and parsed again so it can be read as a
                // JsonDocument whatever its runtime type.
                using var lookupDoc = JsonDocument.Parse(
                    JsonSerializer.Serialize(lookupBody, ECommerceHttpHelper.JsonOpts));
                var root = lookupDoc.RootElement;
                // The first matching product wins. GetRawText keeps a numeric id as its literal
                // text, for example 57 becomes "57". An empty array leaves productId empty, and
                // the check below then fails.
                if (root.ValueKind == JsonValueKind.Array && root.GetArrayLength() > 0)
                    productId = root[0].TryGetProperty("id", out var idEl)
                        ? idEl.GetRawText()
                        : null;
            }
            catch (JsonException ex) { Logger.LogDebug(ex, "[{ConnectorId}.{CapabilityId}] SKU lookup response parse failed.", ConnectorId, CapabilityId); }

            // This is also reached when the lookup body could not be parsed, because productId is
            // then still empty.
            if (string.IsNullOrWhiteSpace(productId))
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                    $"WooCommerce: no product found with SKU '{sku}'.");
        }

        // This is reached only when neither a product id nor a SKU was supplied.
        if (string.IsNullOrWhiteSpace(productId))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "WooCommerce: either 'productId' or 'sku' is required.");

        // Compute final quantity
        var finalQuantity = quantity;
        if (isDelta)
        {
            var (gok, _, getBody, getErr) = await ECommerceHttpHelper.SendAsync(
                "GET", $"{baseApi}/{productId}", null,
                c => ECommerceHttpHelper.ApplyBasicAuth(c, ck, cs),
                timeout, ct);

            if (!gok)
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                    $"WooCommerce: failed to read current stock — {getErr}");

            // If stock_quantity is missing, not a number, or outside the int range, the current
            // stock counts as 0 and the delta is applied to zero.
            var currentStock = 0;
            try
            {
                using var getDoc  = JsonDocument.Parse(JsonSerializer.Serialize(getBody, ECommerceHttpHelper.JsonOpts));
                var prodRoot      = getDoc.RootElement;
                if (prodRoot.TryGetProperty("stock_quantity", out var sqEl))
                    currentStock = sqEl.ValueKind == JsonValueKind.Number && sqEl.TryGetInt32(out var v) ? v : 0;
            }
            catch (JsonException ex) { Logger.LogDebug(ex, "[{ConnectorId}.{CapabilityId}] Current stock parse failed — using delta quantity.", ConnectorId, CapabilityId); }

            // The delta is added to the stock just read. For example, a current stock of 12 and a
            // quantity of -3 give a PUT of 9. The result is not clamped, so 2 and -5 give -3.
            finalQuantity = currentStock + quantity;
        }

        // PUT update
        var payload = new { stock_quantity = finalQuantity, manage_stock = true };
        // The payload also sends manage_stock=true, so the product is switched to managed stock in
        // the same request that sets the quantity.
        var (ok, httpStatus, resBody, errorMsg) = await ECommerceHttpHelper.SendAsync(
            "PUT", $"{baseApi}/{productId}", payload,
            c => ECommerceHttpHelper.ApplyBasicAuth(c, ck, cs),
            timeout, ct);

        if (!ok)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                $"WooCommerce stock update failed — {errorMsg}");

        // The reported stockQuantity is the value that was sent, not a value read back from the
        // response. The raw response is included alongside it.
        var result = new
        {
            source          = "woocommerce",
            productId,
            sku,
            stockQuantity   = finalQuantity,
            httpStatus,
            response        = resBody,
            updated         = true,
        };

        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, result);
    }
}

// ── WooCommerce — Get Stock Level ─────────────────────────────────────────────

public sealed class WooCommerceGetStockExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "ecommerce";
    public override string CapabilityId => "woocommerce.getStockLevel";

    /// <summary>
    /// Reads one product's stock either by id, through the product URL, or by SKU, through a
    /// filtered list query. Id takes precedence when both are set.
    /// </summary>
    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance? device, ExecutionContext ctx, CancellationToken ct)
    {
        var s         = node.Settings;
        var siteUrl   = s.GetValueOrDefault("siteUrl")?.ToString()?.TrimEnd('/');
        var ck        = s.GetValueOrDefault("consumerKey")?.ToString();
        var cs        = s.GetValueOrDefault("consumerSecret")?.ToString();
        var timeout   = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out var ms) ? ms : 15_000;

        var input     = ResolveInput(node, ctx);
        var productId = s.GetValueOrDefault("productId")?.ToString()
                      ?? ECommerceHttpHelper.ResolveField(input, "productId");
        var sku       = s.GetValueOrDefault("sku")?.ToString()
                      ?? ECommerceHttpHelper.ResolveField(input, "sku");

        // These connection checks run before the Replay check, but the product id or SKU check
        // runs after it, so a replay needs no product identifier.
        if (string.IsNullOrWhiteSpace(siteUrl) || string.IsNullOrWhiteSpace(ck))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "WooCommerce: siteUrl and consumerKey/Secret are required.");

        // The replay result is fixed: zero stock, unmanaged, and found.
        if (ctx.ExecutionMode == ExecutionMode.Replay)
        {
            var replayResult = new
            {
                source        = "woocommerce",
                stockQuantity = 0,
                manageStock   = false,
                found         = true,
            };
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, replayResult);
        }

        if (string.IsNullOrWhiteSpace(productId) && string.IsNullOrWhiteSpace(sku))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "WooCommerce: either 'productId' or 'sku' is required.");

        var baseApi = $"{siteUrl}/wp-json/wc/v3/products";
        // productId takes precedence over sku. With neither set, the step fails above.
        var url     = !string.IsNullOrWhiteSpace(productId)
            ? $"{baseApi}/{productId}"
            : $"{baseApi}?sku={Uri.EscapeDataString(sku ?? "")}";

        var (ok, httpStatus, body, errMsg) = await ECommerceHttpHelper.SendAsync(
            "GET", url, null,
            c => ECommerceHttpHelper.ApplyBasicAuth(c, ck, cs), timeout, ct);

        if (!ok)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                $"WooCommerce getStockLevel failed — {errMsg}");

        try
        {
            using var doc  = JsonDocument.Parse(JsonSerializer.Serialize(body, ECommerceHttpHelper.JsonOpts));
            // An empty array can come only from the SKU query, which is why the message names the
            // SKU.
            if (doc.RootElement.ValueKind == JsonValueKind.Array && doc.RootElement.GetArrayLength() == 0)
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                    $"WooCommerce: no product found with SKU '{sku}'.");

            // A SKU query returns an array, so its first match is used. A lookup by id returns the
            // product object directly.
            var el         = doc.RootElement.ValueKind == JsonValueKind.Array
                ? doc.RootElement[0]
                : doc.RootElement.Clone();

            // Missing properties become null, or false for manageStock. stockQuantity keeps the
            // raw JSON text, so 7 becomes "7" and a JSON null becomes "null".
            var result = new
            {
                source        = "woocommerce",
                productId     = el.TryGetProperty("id", out var idEl)       ? idEl.GetRawText()   : null,
                sku           = el.TryGetProperty("sku", out var skuEl)     ? skuEl.GetString()   : null,
                stockQuantity = el.TryGetProperty("stock_quantity", out var qtyEl) ? qtyEl.GetRawText() : "null",
                manageStock   = el.TryGetProperty("manage_stock", out var msEl)    ? msEl.GetBoolean()  : false,
                stockStatus   = el.TryGetProperty("stock_status", out var ssEl)    ? ssEl.GetString()   : null,
                httpStatus,
            };

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, result);
        }
        catch (JsonException ex)
        {
            // A JsonException here does not fail the step: it succeeds with the unparsed body
            // under "raw".
            Logger.LogDebug(ex, "[{ConnectorId}.{CapabilityId}] Response body is not JSON — returning raw body.", ConnectorId, CapabilityId);
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { source = "woocommerce", raw = body });
        }
    }
}
