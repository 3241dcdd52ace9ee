/*
 * Lists products from a configured store platform, optionally filtered by a search term, and
 * normalizes each product into a common record. The search term comes from settings, or from a
 * JSON-object input when the setting is empty. Test mode returns two sample products before
 * validation. Otherwise a platform-specific GET URL is built and sent through ECommerceHttpHelper.
 * ExtractProducts then finds the product array and maps each item by trying alternative field
 * names. Exceptions in the try block, including unsupported platforms, become one generic failure.
 */
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;
using ExecutionMode = Dalsavik.Core.Engine.ExecutionMode;

namespace Dalsavik.Connector.ECommerce;

public sealed class CatalogListProductsExecutor : CapabilityExecutor
{
    public override string ConnectorId => "productCatalog";
    public override string CapabilityId => "catalog.listProducts";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var platform = s.GetValueOrDefault("platform")?.ToString() ?? "";
        var siteUrl = s.GetValueOrDefault("siteUrl")?.ToString() ?? "";
        var apiKey = s.GetValueOrDefault("apiKey")?.ToString() ?? "";
        var apiSecret = s.GetValueOrDefault("apiSecret")?.ToString() ?? "";
        var timeoutMs = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out var t) ? t : 15000;
        var search = s.GetValueOrDefault("search")?.ToString() ?? "";
        var perPage = s.GetValueOrDefault("perPage")?.ToString() ?? "25";
        var inputObj = ResolveInput(node, ctx);
        // Any JSON kind is accepted for the input search, since ToString is used rather than
        // GetString.
        if (inputObj is JsonElement inputElement && inputElement.ValueKind == JsonValueKind.Object && string.IsNullOrEmpty(search) && inputElement.TryGetProperty("search", out var sc))
            search = sc.ToString();

        if (ctx.ExecutionMode == ExecutionMode.Test)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                products = new object[]
                {
                    new { id = "1", name = "Widget A", sku = "WA-001", price = "19.99", status = "publish", stock = 100 },
                    new { id = "2", name = "Widget B", sku = "WB-002", price = "29.99", status = "publish", stock = 50 }
                },
                count = 2,
                platform,
                success = true,
                testMode = true
            });
        }

        if (string.IsNullOrWhiteSpace(platform) || string.IsNullOrWhiteSpace(siteUrl) || string.IsNullOrWhiteSpace(apiKey))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Platform, site URL, and API key are required.");

        try
        {
            var (baseUrl, configure) = CatalogHelper.GetPlatformConfig(platform, siteUrl, apiKey, apiSecret);
            // The search term is percent-escaped here. For example, "red cap" becomes
            // search=red%20cap, and only the woocommerce branch uses this list.
            var query = new List<string> { $"per_page={perPage}" };
            if (!string.IsNullOrEmpty(search)) query.Add($"search={Uri.EscapeDataString(search)}");
            string url;
            switch (platform)
            {
                case "woocommerce":
                    url = $"{baseUrl}/products?{string.Join("&", query)}";
                    break;
                case "magento":
                    // %25 is an escaped percent sign, so the Magento filter value decodes to %red
                    // cap% and is compared with condition_type like against the product name.
                    url = $"{baseUrl}/products?searchCriteria[pageSize]={perPage}" + (string.IsNullOrEmpty(search) ? "" : $"&searchCriteria[filter_groups][0][filters][0][field]=name&searchCriteria[filter_groups][0][filters][0][value]=%25{Uri.EscapeDataString(search)}%25&searchCriteria[filter_groups][0][filters][0][condition_type]=like");
                    break;
                case "prestashop":
                    // PrestaShop wraps the escaped term in the same %25 wildcards on filter[name].
                    // It has no separate condition parameter.
                    url = $"{baseUrl}/products?output_format=JSON&display=full&limit={perPage}" + (string.IsNullOrEmpty(search) ? "" : $"&filter[name]=%25{Uri.EscapeDataString(search)}%25");
                    break;
                case "opencart":
                    // The opencart URL carries only the limit, so the search term is not sent.
                    url = $"{baseUrl}/products?limit={perPage}";
                    break;
                default:
                    // This is reported through the catch below as a user failure, not thrown to
                    // the engine.
                    throw new NotSupportedException($"Unsupported: {platform}");
            }

            var (success, _, body, _) = await ECommerceHttpHelper.SendAsync("GET", url, null, configure, timeoutMs, ct);
            if (!success)
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                    $"Unable to complete the {platform} request. Check credentials and configuration.");

            var products = ExtractProducts(body, platform);
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                products,
                count = products.Count,
                platform,
                success = true
            });
        }
        catch (Exception ex)
        {
            return FailUser(node, "Unable to list products. Check platform credentials and query settings.", ex);
        }
    }

    /// <summary>
    /// Like the orders extractor, this accepts a bare array or an object holding the array under
    /// "items" or "products". It returns an empty list when neither is present or when the match is
    /// not an array.
    /// </summary>
    private static List<object> ExtractProducts(object? body, string platform)
    {
        var list = new List<object>();
        if (body is not JsonElement el) return list;
        JsonElement arr;
        // A body that is a JSON scalar makes TryGetProperty throw, and the caller's catch handles
        // it.
        if (el.ValueKind == JsonValueKind.Array) arr = el;
        else if (el.TryGetProperty("items", out var i)) arr = i;
        else if (el.TryGetProperty("products", out var p)) arr = p;
        else return list;
        if (arr.ValueKind != JsonValueKind.Array) return list;
        foreach (var product in arr.EnumerateArray())
        {
            // Stock is parsed as int here, unlike the single-product path, which uses long. A
            // value that is missing, null or not an integer becomes 0.
            list.Add(new
            {
                id = TryGet(product, "id") ?? TryGet(product, "entity_id") ?? TryGet(product, "product_id") ?? "",
                name = TryGet(product, "name") ?? "",
                sku = TryGet(product, "sku") ?? TryGet(product, "reference") ?? TryGet(product, "model") ?? "",
                price = TryGet(product, "regular_price") ?? TryGet(product, "price") ?? "",
                status = TryGet(product, "status") ?? "",
                stock = product.TryGetProperty("stock_quantity", out var q) ? (int.TryParse(q.ToString(), out var qty) ? qty : 0) : product.TryGetProperty("quantity", out var q2) ? (int.TryParse(q2.ToString(), out var qty2) ? qty2 : 0) : 0
            });
        }
        return list;
    }

    /// <summary>
    /// Safely reads a string property from a JsonElement. Returns null if the
    /// property is absent, avoiding InvalidOperationException from ValueKind.Null.
    /// </summary>
    private static string? TryGet(JsonElement e, string prop) =>
        e.TryGetProperty(prop, out var v) ? v.ToString() : null;
}
