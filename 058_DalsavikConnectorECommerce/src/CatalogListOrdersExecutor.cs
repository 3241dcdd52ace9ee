/*
 * Lists orders from a configured store platform and normalizes each order into a common record.
 * Settings supply the platform, credentials, page size and optional status filter, and a
 * JSON-object input may provide orderStatus when the setting is empty. Test mode short-circuits
 * with one sample order before validation. Otherwise the method builds a platform-specific GET URL
 * and sends it through ECommerceHttpHelper. ExtractOrders then locates the order array in the body
 * and maps each element by trying alternative field names. Exceptions inside the try block,
 * including the NotSupportedException for unknown platforms, become a generic failure.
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

public sealed class CatalogListOrdersExecutor : CapabilityExecutor
{
    public override string ConnectorId => "productCatalog";
    public override string CapabilityId => "catalog.listOrders";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var platform = s.GetValueOrDefault("platform")?.ToString() ?? "";
        var siteUrl = s.GetValueOrDefault("siteUrl")?.ToString() ?? "";
        var apiKey = s.GetValueOrDefault("apiKey")?.ToString() ?? "";
        var apiSecret = s.GetValueOrDefault("apiSecret")?.ToString() ?? "";
        var timeoutMs = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out var t) ? t : 15000;
        var orderStatus = s.GetValueOrDefault("orderStatus")?.ToString() ?? "";
        // perPage stays a string and is inserted into the URL unchanged. It defaults to "25".
        var perPage = s.GetValueOrDefault("perPage")?.ToString() ?? "25";
        var inputObj = ResolveInput(node, ctx);
        // Input orderStatus is used only when the setting is empty; GetString throws for a
        // non-string value, which the catch here turns into a failure.
        if (inputObj is JsonElement inputElement && inputElement.ValueKind == JsonValueKind.Object && string.IsNullOrEmpty(orderStatus) && inputElement.TryGetProperty("orderStatus", out var osIn))
        {
            // GetString returns null for a JSON null, and the ?? then keeps the empty setting, so
            // there is no status filter.
            try { orderStatus = osIn.GetString() ?? orderStatus; }
            catch (InvalidOperationException ex) { return FailUser(node, "Unable to list orders. Check platform credentials and query settings.", ex); }
        }

        if (ctx.ExecutionMode == ExecutionMode.Test)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                orders = new[]
                {
                    new { id = "1001", status = "processing", total = "99.00", currency = "USD", customer = "alice@example.com", date = DateTime.UtcNow.AddDays(-1).ToString("o") }
                },
                count = 1,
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
            // Only the woocommerce branch uses this list. For example, status "processing" gives
            // orders?per_page=25&status=processing.
            var query = new List<string> { $"per_page={perPage}" };
            if (!string.IsNullOrEmpty(orderStatus)) query.Add($"status={orderStatus}");
            string url;
            switch (platform)
            {
                case "woocommerce":
                    url = $"{baseUrl}/orders?{string.Join("&", query)}";
                    break;
                case "magento":
                    // Magento filters through searchCriteria. The status becomes a single filter
                    // on the "status" field, and the page size comes from perPage.
                    url = $"{baseUrl}/orders?searchCriteria[pageSize]={perPage}" + (string.IsNullOrEmpty(orderStatus) ? "" : $"&searchCriteria[filter_groups][0][filters][0][field]=status&searchCriteria[filter_groups][0][filters][0][value]={orderStatus}");
                    break;
                case "prestashop":
                    // The prestashop and opencart branches pass only the limit, so any orderStatus
                    // is not sent to them.
                    url = $"{baseUrl}/orders?output_format=JSON&display=full&limit={perPage}";
                    break;
                case "opencart":
                    url = $"{baseUrl}/orders?limit={perPage}";
                    break;
                default:
                    // The throw leaves the try block and is reported through the catch as an
                    // ordinary user failure.
                    throw new NotSupportedException($"Unsupported: {platform}");
            }

            var (success, _, body, _) = await ECommerceHttpHelper.SendAsync("GET", url, null, configure, timeoutMs, ct);
            if (!success)
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                    $"Unable to complete the {platform} request. Check credentials and configuration.");

            // ExtractOrders receives the platform but reads only the body.
            var orders = ExtractOrders(body, platform);
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                orders,
                count = orders.Count,
                platform,
                success = true
            });
        }
        catch (Exception ex)
        {
            return FailUser(node, "Unable to list orders. Check platform credentials and query settings.", ex);
        }
    }

    /// <summary>
    /// Returns an empty list, not null, when the body is not a JsonElement or no array can be
    /// found, so the caller can always report a count. The body may be a bare array, or an object
    /// holding the array under "items" or "orders", checked in that order.
    /// </summary>
    private static List<object> ExtractOrders(object? body, string platform)
    {
        var list = new List<object>();
        if (body is not JsonElement el) return list;
        JsonElement arr;
        // If el is neither an array nor an object, TryGetProperty throws. That exception
        // propagates to the caller's catch.
        if (el.ValueKind == JsonValueKind.Array) arr = el;
        else if (el.TryGetProperty("items", out var i)) arr = i;
        else if (el.TryGetProperty("orders", out var o)) arr = o;
        else return list;
        // A matching property that is not an array, for example an "orders" number, also yields an
        // empty list.
        if (arr.ValueKind != JsonValueKind.Array) return list;
        foreach (var order in arr.EnumerateArray())
        {
            // Each field takes the first name present. The customer comes from billing.email, then
            // customer_email, and a missing total becomes "0" while other missing fields become
            // "".
            list.Add(new
            {
                id = TryGet(order, "id") ?? TryGet(order, "entity_id") ?? TryGet(order, "order_id") ?? "",
                status = TryGet(order, "status") ?? TryGet(order, "current_state") ?? "",
                total = TryGet(order, "total") ?? TryGet(order, "grand_total") ?? TryGet(order, "total_paid") ?? "0",
                currency = TryGet(order, "currency") ?? TryGet(order, "order_currency_code") ?? "",
                customer = TryGet(order, "billing", "email") ?? TryGet(order, "customer_email") ?? "",
                date = TryGet(order, "date_created") ?? TryGet(order, "created_at") ?? TryGet(order, "date_add") ?? ""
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

    /// <summary>
    /// Safely reads a nested string property (e.g. e.billing.email).
    /// Returns null if either level is absent.
    /// </summary>
    private static string? TryGet(JsonElement e, string prop, string nested) =>
        e.TryGetProperty(prop, out var v) && v.TryGetProperty(nested, out var v2) ? v2.ToString() : null;
}
