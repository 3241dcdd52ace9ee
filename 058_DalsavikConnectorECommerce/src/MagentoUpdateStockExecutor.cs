/*
 * Writes a Magento 2 product's stock quantity with a PUT to its stockItems URL, authenticating
 * each request with the adminToken as a Bearer header through ECommerceHttpHelper.SendAsync. It
 * takes sku and quantity from the node's settings first, then from the resolved pipeline input. In
 * delta mode it first GETs the same URL and adds the requested amount to the "qty" it finds there.
 * Test mode returns before any HTTP call.
 */
using System.Globalization;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.ECommerce;

/// <summary>
/// Updates stock quantity for a Magento 2 product via the REST API /stockItems endpoint.
/// Uses Bearer admin token authentication.
/// </summary>
public sealed class MagentoUpdateStockExecutor : CapabilityExecutor
{
    /// <summary>
    /// These two IDs must equal the ConnectorId "ecommerce" and the magento.updateStock
    /// CapabilityId declared in ECommerceConnectorDefinition.
    /// </summary>
    public override string ConnectorId => "ecommerce";
    public override string CapabilityId => "magento.updateStock";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        Dalsavik.Core.Engine.ExecutionContext ctx,
        CancellationToken ct)
    {
        var s = node.Settings;
        var baseUrl = s.GetValueOrDefault("baseUrl")?.ToString()?.TrimEnd('/');
        var token   = s.GetValueOrDefault("adminToken")?.ToString();
        // If the setting is missing or not an integer, the timeout falls back to 15 000 ms.
        var timeout = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out var t) ? t : 15_000;

        if (string.IsNullOrWhiteSpace(baseUrl))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Magento: 'baseUrl' is required.");
        if (string.IsNullOrWhiteSpace(token))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Magento: 'adminToken' is required.");

        var resolvedInput = ResolveInput(node, ctx);

        // The ?? chain falls through only on null. A setting that is present but empty yields "",
        // which stops the fallback and then fails the whitespace check below.
        var sku = s.GetValueOrDefault("sku")?.ToString()
            ?? ECommerceHttpHelper.ResolveField(resolvedInput, "sku")
            ?? ECommerceHttpHelper.ResolveField(resolvedInput, "productCode");

        // With no quantity anywhere, an absolute update fails and a delta update adds zero.
        var rawQty = s.GetValueOrDefault("quantity")?.ToString()
            ?? ECommerceHttpHelper.ResolveField(resolvedInput, "quantity");

        // Only the exact lowercase string "true" turns delta mode on.
        var isDelta = s.GetValueOrDefault("delta")?.ToString() == "true";

        if (string.IsNullOrWhiteSpace(sku))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Magento: 'sku' is required.");
        if (rawQty is null && !isDelta)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Magento: 'quantity' is required.");

        // With invariant culture and NumberStyles.Any, "1,000" parses as 1000 and "12.5" as 12.5.
        // In delta mode with no quantity, "0" is parsed, so the update adds 0.
        if (!double.TryParse(rawQty ?? "0", NumberStyles.Any, CultureInfo.InvariantCulture, out var quantity))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, $"Magento: invalid quantity value: '{rawQty}'.");

        // The SKU is escaped so that characters such as "/" or spaces stay inside one path
        // segment. The GET and PUT below both use this URL.
        var stockUrl = $"{baseUrl}/rest/V1/products/{Uri.EscapeDataString(sku)}/stockItems/1";

        // Test mode returns before any fetch, so quantitySet reports the raw quantity even in
        // delta mode.
        if (ctx.ExecutionMode == Dalsavik.Core.Engine.ExecutionMode.Test)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                platform = "magento",
                sku,
                quantitySet = quantity,
                delta = isDelta,
                testMode = true,
                success = true
            });
        }

        var finalQty = quantity;
        if (isDelta)
        {
            // Fetch current stock before applying delta
            var (fetchOk, _, fetchResult, fetchErr) = await ECommerceHttpHelper.SendAsync(
                "GET", stockUrl, null, c => ECommerceHttpHelper.ApplyBearer(c, token), timeout, ct);
            if (!fetchOk)
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                    $"Magento: failed to read current stock — {fetchErr}");

            // A missing or unparseable "qty" fails the step instead of writing the delta itself
            // as the stock level.
            var currentQty = 0.0;
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(
                    System.Text.Json.JsonSerializer.Serialize(fetchResult, ECommerceHttpHelper.JsonOpts));
                // GetRawText keeps JSON string quotes, so a qty sent as "10" in quotes fails to
                // parse, while a plain number 10 parses.
                if (!(doc.RootElement.TryGetProperty("qty", out var qtyEl) &&
                      double.TryParse(qtyEl.GetRawText(), NumberStyles.Any, CultureInfo.InvariantCulture, out currentQty)))
                    return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                        "Magento: current stock quantity is missing or not a number.");
            }
            catch (System.Text.Json.JsonException ex)
            {
                // On this path currentQty stays 0, so finalQty equals the requested quantity.
                Logger.LogDebug(ex, "[{ConnectorId}.{CapabilityId}] Current quantity parse failed — treating quantity as absolute.", ConnectorId, CapabilityId);
            }
            // For example, a current qty of 10 and a quantity of -3 give a finalQty of 7.
            finalQty = currentQty + quantity;
        }

        // is_in_stock is sent as true whatever finalQty is, including 0.
        var payload = new
        {
            stockItem = new
            {
                qty   = finalQty,
                is_in_stock = true
            }
        };

        var (ok, statusCode, body, error) = await ECommerceHttpHelper.SendAsync(
            "PUT", stockUrl, payload, c => ECommerceHttpHelper.ApplyBearer(c, token), timeout, ct);

        // SendAsync sets an error message on every failed result, so error is non-null here.
        if (!ok)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, error!);

        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
        {
            platform    = "magento",
            sku,
            quantitySet = finalQty,
            statusCode,
            response    = body,
            success     = true
        });
    }
}
