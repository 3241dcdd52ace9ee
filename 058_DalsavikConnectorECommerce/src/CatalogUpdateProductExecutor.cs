/*
 * Updates an existing product on a configured store platform with whichever of name, description,
 * status and price are set. The product ID comes from settings or, when that is empty, from a
 * JSON-object input. Test mode echoes the requested values before validation. Otherwise the method
 * builds a payload of only the non-empty fields, adapting status and price to the platform. It
 * wraps the payload in a "product" object for Magento and PrestaShop and sends it with PUT. The
 * response is mapped through CatalogCreateProductExecutor.ExtractResult using per-platform field
 * names.
 */
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;
using ExecutionMode = Dalsavik.Core.Engine.ExecutionMode;

namespace Dalsavik.Connector.ECommerce;

public sealed class CatalogUpdateProductExecutor : CapabilityExecutor
{
    public override string ConnectorId => "productCatalog";
    public override string CapabilityId => "catalog.updateProduct";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var platform = s.GetValueOrDefault("platform")?.ToString() ?? "";
        var siteUrl = s.GetValueOrDefault("siteUrl")?.ToString() ?? "";
        var apiKey = s.GetValueOrDefault("apiKey")?.ToString() ?? "";
        var apiSecret = s.GetValueOrDefault("apiSecret")?.ToString() ?? "";
        var timeoutMs = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out var t) ? t : 15000;
        var productId = s.GetValueOrDefault("productId")?.ToString() ?? "";
        var name = s.GetValueOrDefault("name")?.ToString() ?? "";
        var regularPrice = s.GetValueOrDefault("regularPrice")?.ToString() ?? "";
        var description = s.GetValueOrDefault("description")?.ToString() ?? "";
        var productStatus = s.GetValueOrDefault("productStatus")?.ToString() ?? "";
        var inputObj = ResolveInput(node, ctx);
        if (inputObj is JsonElement updInput && updInput.ValueKind == JsonValueKind.Object && string.IsNullOrEmpty(productId) && updInput.TryGetProperty("productId", out var pidIn))
            productId = pidIn.ToString();

        if (ctx.ExecutionMode == ExecutionMode.Test)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { productId, name, sku = "", price = regularPrice, status = string.IsNullOrEmpty(productStatus) ? "publish" : productStatus, platform, success = true, testMode = true });

        if (string.IsNullOrWhiteSpace(platform) || string.IsNullOrWhiteSpace(siteUrl) || string.IsNullOrWhiteSpace(apiKey))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Platform, site URL, and API key are required.");
        if (string.IsNullOrWhiteSpace(productId))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Product ID is required for update.");

        try
        {
            var (baseUrl, configure) = CatalogHelper.GetPlatformConfig(platform, siteUrl, apiKey, apiSecret);
            var payload = new Dictionary<string, object?>();
            if (!string.IsNullOrEmpty(name)) payload["name"] = name;
            if (!string.IsNullOrEmpty(description)) payload["description"] = description;
            // Magento receives a numeric status: "publish" maps to 1, and any other value, such as
            // "draft", maps to 0. Other platforms get the text unchanged.
            if (!string.IsNullOrEmpty(productStatus))
            {
                if (platform == "magento")
                    payload["status"] = productStatus == "publish" ? 1 : 0;
                else
                    payload["status"] = productStatus;
            }
            // Price is checked separately because it is added only after this test. With nothing
            // set, no request is sent.
            if (payload.Count == 0 && string.IsNullOrEmpty(regularPrice))
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "At least one field must be provided for update.");

            if (!string.IsNullOrEmpty(regularPrice))
                payload[platform == "woocommerce" ? "regular_price" : "price"] = platform == "magento" && decimal.TryParse(regularPrice, System.Globalization.CultureInfo.InvariantCulture, out var mp) ? mp : (object)regularPrice;

            string url;
            object? bodyContent;
            if (platform == "magento")
            {
                url = $"{baseUrl}/products/{productId}";
                // Magento and PrestaShop expect the fields under a "product" object. Other
                // platforms get the flat dictionary.
                bodyContent = new { product = payload };
            }
            else if (platform == "prestashop")
            {
                url = $"{baseUrl}/products/{productId}?output_format=JSON";
                bodyContent = new { product = payload };
            }
            else
            {
                url = $"{baseUrl}/products/{productId}";
                bodyContent = payload;
            }

            var (success, _, body, _) = await ECommerceHttpHelper.SendAsync("PUT", url, bodyContent, configure, timeoutMs, ct);
            if (!success)
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                    $"Unable to complete the {platform} request. Check credentials and configuration.");

            // The string arguments are the response field names for id, name, sku, price and
            // status on each platform. PrestaShop reads "reference" and "active", and OpenCart
            // reads "product_id" and "model".
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, platform switch
            {
                "woocommerce" => CatalogCreateProductExecutor.ExtractResult(body, platform, "id", "name", "sku", "regular_price", "status"),
                "magento" => CatalogCreateProductExecutor.ExtractResult(body, platform, "id", "name", "sku", "price", "status"),
                "prestashop" => CatalogCreateProductExecutor.ExtractResult(body, platform, "id", "name", "reference", "price", "active"),
                "opencart" => CatalogCreateProductExecutor.ExtractResult(body, platform, "product_id", "name", "model", "price", "status"),
                _ => CatalogCreateProductExecutor.ExtractResult(body, platform, "id", "name", "sku", "price", "status")
            });
        }
        catch (Exception ex)
        {
            return FailUser(node, "Unable to update the product. Check platform credentials and product fields.", ex);
        }
    }
}
