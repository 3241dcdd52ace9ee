/*
 * Implements two PrestaShop Webservice steps that work on stock_available records, authenticated
 * with HTTP basic auth that uses the webservice key as the user name. The update step GETs the
 * stock_available list filtered by product id and takes the first record's id and quantity. It
 * then PUTs the new quantity to that record; the order is fixed because the record id is only
 * known from the first reply. The read step sends the same filtered GET, adds id_product_attribute
 * to the displayed fields, and returns the reply untouched. Both steps check the required settings
 * and skip all requests in validation mode.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.ECommerce;

/// <summary>
/// prestashop.updateStock
///
/// Updates the available quantity for a PrestaShop product via the Webservice API.
///
/// Required node settings:
///   baseUrl     — PrestaShop root URL (without /api)
///   apiKey      — PrestaShop Webservice key
///   productId   — PrestaShop product ID (id_product)
///   quantity    — Target quantity (absolute, or delta if delta=true)
///
/// Optional settings:
///   timeoutMs   — HTTP timeout (default 15000)
///   delta       — If "true", adjusts current stock by 'quantity' (default false = absolute)
/// </summary>
public sealed class PrestaShopUpdateStockExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "ecommerce";
    public override string CapabilityId => "prestashop.updateStock";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var baseUrl   = s.GetValueOrDefault("baseUrl")?.ToString()?.TrimEnd('/');
        var apiKey    = s.GetValueOrDefault("apiKey")?.ToString();
        var timeoutMs = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out var t) ? t : 15000;
        // Delta mode is on only for the exact string "true"; anything else writes quantity as the
        // absolute level.
        var isDelta   = s.GetValueOrDefault("delta")?.ToString() == "true";

        if (string.IsNullOrWhiteSpace(baseUrl))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "PrestaShop: 'baseUrl' is required.");
        if (string.IsNullOrWhiteSpace(apiKey))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "PrestaShop: 'apiKey' is required.");

        var input = ResolveInput(node, ctx);
        // Settings win over the input's productId, which wins over product_id. A blank setting is
        // not null, so it stops the chain and fails below.
        var productId = s.GetValueOrDefault("productId")?.ToString()
                        ?? ECommerceHttpHelper.ResolveField(input, "productId")
                        ?? ECommerceHttpHelper.ResolveField(input, "product_id");
        // With no quantity in settings or input, an absolute update fails and a delta update adds
        // zero.
        var quantityStr = s.GetValueOrDefault("quantity")?.ToString()
                          ?? ECommerceHttpHelper.ResolveField(input, "quantity");

        if (string.IsNullOrWhiteSpace(productId))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "PrestaShop: 'productId' is required.");
        if (quantityStr is null && !isDelta)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "PrestaShop: 'quantity' is required.");
        // The quantity must be a whole number within int range. Negative values pass, and in delta
        // mode they reduce the stock.
        if (!int.TryParse(quantityStr ?? "0", out int quantity))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                $"PrestaShop: invalid quantity value: '{quantityStr}'.");

        if (ctx.ExecutionMode == ExecutionMode.Validation)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                platform = "prestashop",
                productId, quantity, isDelta, updated = true, validationMode = true
            });

        // Step 1: Find the stock_available id for this product
        var searchUrl = $"{baseUrl}/api/stock_availables" +
                        $"?filter[id_product]={Uri.EscapeDataString(productId!)}&display=[id,quantity,id_product]" +
                        $"&output_format=JSON";
        // The filter limits the list to this product, display trims each record to id, quantity
        // and id_product, and output_format=JSON asks for a JSON reply.
        var (findOk, _, findData, findError) = await ECommerceHttpHelper.SendAsync(
            "GET", searchUrl, null,
            c => ECommerceHttpHelper.ApplyBasicAuth(c, apiKey!, ""),
            timeoutMs, ct);

        if (!findOk)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                $"PrestaShop: failed to find stock_available — {findError}");

        // stockId stays null when the list is absent, empty or unparsable, which fails the step
        // further down. currentQty stays 0 unless the first record's quantity parses.
        string? stockId = null;
        int currentQty = 0;
        try
        {
            // The reply is turned back into text and reparsed so the list can be walked as JSON
            // elements.
            var json   = JsonSerializer.Serialize(findData, ECommerceHttpHelper.JsonOpts);
            using var doc   = JsonDocument.Parse(json);
            var root   = doc.RootElement;
            if (root.TryGetProperty("stock_availables", out var arr) &&
                arr.ValueKind == JsonValueKind.Array && arr.GetArrayLength() > 0)
            {
                // Only the first record is read and later updated, even when the filter returns
                // several.
                var first = arr[0];
                // The id is accepted as a JSON string or a number, so "42" and 42 both give "42".
                stockId    = first.TryGetProperty("id", out var id) ? id.ValueKind == JsonValueKind.String ? id.GetString() : id.GetRawText() : null;
                // A missing or unparsable quantity fails a delta update instead of writing the
                // delta itself as the stock level.
                if (!(first.TryGetProperty("quantity", out var q) &&
                      int.TryParse(q.ValueKind == JsonValueKind.String ? q.GetString() : q.GetRawText(), out currentQty)) && isDelta)
                    return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                        "PrestaShop: current stock quantity is missing or not an integer.");
            }
        }
        catch (JsonException ex)
        {
            // A reply that fails to parse is only logged. stockId then stays null and the check
            // below fails the step.
            Logger.LogDebug(ex, "[{ConnectorId}.{CapabilityId}] Stock lookup parse failed.", ConnectorId, CapabilityId);
        }

        if (string.IsNullOrWhiteSpace(stockId))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                $"PrestaShop: no stock_available found for product ID '{productId}'.");

        // For example, current 10 with delta -3 gives 7. Without delta the fetched quantity is
        // ignored, so a quantity of 15 is written as 15.
        int finalQuantity = isDelta ? currentQty + quantity : quantity;

        // Step 2: Update the stock_available
        var updateUrl  = $"{baseUrl}/api/stock_availables/{stockId}?output_format=JSON";
        // The body nests quantity under stock_available, and the update URL targets the record id
        // found in step 1.
        var updateBody = new { stock_available = new { quantity = finalQuantity } };
        var (ok, statusCode, data, error) = await ECommerceHttpHelper.SendAsync(
            "PUT", updateUrl, updateBody,
            c => ECommerceHttpHelper.ApplyBasicAuth(c, apiKey!, ""),
            timeoutMs, ct);

        // Here the helper's error text is returned without the "PrestaShop:" prefix used by the
        // other failures.
        if (!ok)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, error);

        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
        {
            platform        = "prestashop",
            productId,
            stockId,
            quantity        = finalQuantity,
            statusCode,
            data,
            updated         = true
        });
    }
}

/// <summary>
/// prestashop.getStockLevel
///
/// Fetches stock_available records for a PrestaShop product.
///
/// Required node settings:
///   baseUrl     — PrestaShop root URL
///   apiKey      — PrestaShop Webservice key
///   productId   — PrestaShop product ID
///
/// Outputs: platform ("prestashop"), productId, statusCode, data.
/// </summary>
public sealed class PrestaShopGetStockExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "ecommerce";
    public override string CapabilityId => "prestashop.getStockLevel";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var baseUrl   = s.GetValueOrDefault("baseUrl")?.ToString()?.TrimEnd('/');
        var apiKey    = s.GetValueOrDefault("apiKey")?.ToString();
        var timeoutMs = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out var t) ? t : 15000;
        var input     = ResolveInput(node, ctx);
        // Only productId is looked up in the input here, not product_id.
        var productId = s.GetValueOrDefault("productId")?.ToString()
                        ?? ECommerceHttpHelper.ResolveField(input, "productId");

        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(apiKey))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "PrestaShop: baseUrl and apiKey are required.");
        if (string.IsNullOrWhiteSpace(productId))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "PrestaShop: 'productId' is required.");

        if (ctx.ExecutionMode == ExecutionMode.Validation)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                platform = "prestashop",
                productId, quantity = 0, validationMode = true
            });

        // Besides id, quantity and id_product, each returned record also shows its
        // id_product_attribute. Every matching record is returned, not just the first.
        var url = $"{baseUrl}/api/stock_availables" +
                  $"?filter[id_product]={Uri.EscapeDataString(productId!)}&display=[id,quantity,id_product,id_product_attribute]" +
                  $"&output_format=JSON";
        var (ok, statusCode, data, error) = await ECommerceHttpHelper.SendAsync(
            "GET", url, null,
            c => ECommerceHttpHelper.ApplyBasicAuth(c, apiKey!, ""),
            timeoutMs, ct);

        if (!ok)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                $"PrestaShop getStockLevel failed — {error}");

        // The reply is passed through whole as data, and no quantity is extracted or summed from
        // it.
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
        {
            platform   = "prestashop",
            productId,
            statusCode,
            data,
            success    = true
        });
    }
}
