/*
 * Fetches a single product from a configured store platform and returns it as a normalized step
 * result. Node settings are read first, and a JSON-object input can fill in the product ID or SKU
 * when those settings are empty. Test mode returns a canned product before any validation runs.
 * Otherwise the method checks the required fields, builds a platform-specific GET URL, sends it
 * through ECommerceHttpHelper, and maps the response onto one fixed shape by trying several
 * alternative field names. Any exception thrown inside the try block becomes a user-facing
 * failure.
 */
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;
using ExecutionMode = Dalsavik.Core.Engine.ExecutionMode;

namespace Dalsavik.Connector.ECommerce;

public sealed class CatalogGetProductExecutor : CapabilityExecutor
{
    public override string ConnectorId => "productCatalog";
    public override string CapabilityId => "catalog.getProduct";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var platform = s.GetValueOrDefault("platform")?.ToString() ?? "";
        var siteUrl = s.GetValueOrDefault("siteUrl")?.ToString() ?? "";
        var apiKey = s.GetValueOrDefault("apiKey")?.ToString() ?? "";
        var apiSecret = s.GetValueOrDefault("apiSecret")?.ToString() ?? "";
        // A missing or non-numeric timeoutMs setting falls back to 15000 ms.
        var timeoutMs = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out var t) ? t : 15000;
        var productId = s.GetValueOrDefault("productId")?.ToString() ?? "";
        var sku = s.GetValueOrDefault("sku")?.ToString() ?? "";
        var inputObj = ResolveInput(node, ctx);
        // Input values are used only when the setting is empty and the input is a JSON object, so
        // settings always win. Other input shapes are ignored.
        if (inputObj is System.Text.Json.JsonElement el && el.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            if (string.IsNullOrEmpty(productId) && el.TryGetProperty("productId", out var pid)) productId = pid.ToString();
            if (string.IsNullOrEmpty(sku) && el.TryGetProperty("sku", out var sku2)) sku = sku2.ToString();
        }

        // This runs before the credential checks, so test mode succeeds even when platform, URL
        // and key are blank. The sample echoes the resolved productId and sku.
        if (ctx.ExecutionMode == ExecutionMode.Test)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                productId = productId,
                name = "Sample Product",
                sku = sku,
                price = "29.99",
                description = "A sample product",
                status = "publish",
                stock = 50,
                platform,
                success = true,
                testMode = true
            });
        }

        if (string.IsNullOrWhiteSpace(platform) || string.IsNullOrWhiteSpace(siteUrl) || string.IsNullOrWhiteSpace(apiKey))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Platform, site URL, and API key are required.");
        if (string.IsNullOrWhiteSpace(productId) && string.IsNullOrWhiteSpace(sku))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Product ID or SKU is required.");
        // Only woocommerce and magento have a SKU-based URL below. Any other platform would
        // otherwise build a URL with an empty product segment.
        if (string.IsNullOrWhiteSpace(productId) && platform != "woocommerce" && platform != "magento")
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Product ID is required for this platform.");

        try
        {
            var (baseUrl, configure) = CatalogHelper.GetPlatformConfig(platform, siteUrl, apiKey, apiSecret);
            string url;
            switch (platform)
            {
                case "woocommerce":
                    url = !string.IsNullOrEmpty(productId) ? $"{baseUrl}/products/{productId}" : $"{baseUrl}/products?sku={Uri.EscapeDataString(sku)}";
                    break;
                case "magento":
                    // Magento does the reverse: the SKU goes in the path whenever one is present,
                    // and the ID is used only when the SKU is empty.
                    url = !string.IsNullOrEmpty(sku) ? $"{baseUrl}/products/{Uri.EscapeDataString(sku)}" : $"{baseUrl}/products/{productId}";
                    break;
                case "prestashop":
                    url = $"{baseUrl}/products/{productId}?output_format=JSON";
                    break;
                default:
                    url = $"{baseUrl}/products/{productId}";
                    break;
            }

            var (success, _, body, _) = await ECommerceHttpHelper.SendAsync("GET", url, null, configure, timeoutMs, ct);
            if (!success)
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                    $"Unable to complete the {platform} request. Check credentials and configuration.");

            if (body is JsonElement je)
            {
                // A non-empty array yields its first item. An object with a "product" wrapper is
                // unwrapped, and anything else is used as-is. An empty array reaches
                // TryGetProperty, which throws on non-objects, and the catch turns that into a
                // failure.
                var product = je.ValueKind == JsonValueKind.Array && je.GetArrayLength() > 0 ? je[0]
                    : je.TryGetProperty("product", out var p) ? p : je;
                // Each field tries platform-specific names in order. productId and sku fall back
                // to the requested values, and stock reads stock_quantity, then quantity, and
                // becomes 0 when absent or non-numeric.
                return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
                {
                    productId = TryGetString(product, "id") ?? TryGetString(product, "product_id") ?? productId,
                    name = TryGetString(product, "name") ?? "",
                    sku = TryGetString(product, "sku") ?? TryGetString(product, "reference") ?? TryGetString(product, "model") ?? sku,
                    price = TryGetString(product, "regular_price") ?? TryGetString(product, "price") ?? "",
                    description = TryGetString(product, "description") ?? TryGetString(product, "short_description") ?? "",
                    status = TryGetString(product, "status") ?? "",
                    stock = product.TryGetProperty("stock_quantity", out var qty) ? (long.TryParse(qty.ToString(), out var l1) ? l1 : 0) : (product.TryGetProperty("quantity", out var q2) ? (long.TryParse(q2.ToString(), out var l) ? l : 0) : 0),
                    platform,
                    success = true
                });
            }
            // A body that is not a JsonElement, such as null or raw text, ends here.
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Unexpected response.");
        }
        catch (Exception ex)
        {
            // This catches errors from GetPlatformConfig, the HTTP call and JSON access alike, and
            // replaces them with a generic message while passing the exception to FailUser.
            return FailUser(node, "Unable to get the product. Check platform credentials and product ID.", ex);
        }
    }

    /// <summary>
    /// Safely reads a string property from a JsonElement. Returns null if the
    /// property is absent, avoiding InvalidOperationException from ValueKind.Null.
    /// </summary>
    private static string? TryGetString(JsonElement e, string prop) =>
        e.TryGetProperty(prop, out var v) ? v.ToString() : null;
}
