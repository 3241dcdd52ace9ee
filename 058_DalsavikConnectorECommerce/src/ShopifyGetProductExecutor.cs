/*
 * Fetches one Shopify product by ID and flattens it into a step result. Connection settings and
 * the product ID come from the node settings, and the upstream input can supply the ID when the
 * setting is blank. A dry run returns a fixed sample product before any credential check, so it
 * works on an unconfigured node. Otherwise the code GETs the product's JSON endpoint through the
 * shared HTTP helper and maps the product and its variants, summing their stock and taking the
 * first variant's price.
 */
using System.Net.Http;
using System.Text.Json;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
namespace Dalsavik.Connector.ECommerce;
public sealed class ShopifyGetProductExecutor : CapabilityExecutor
{
    public override string ConnectorId => "shopify";
    public override string CapabilityId => "shopify.getProduct";
    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance? device, Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        IReadOnlyDictionary<string, object?> s = node.Settings;
        // Missing domain or token become empty strings so the checks below can reject them; an
        // unset apiVersion falls back to 2024-01.
        string d = s.GetValueOrDefault("shopDomain")?.ToString() ?? "", t = s.GetValueOrDefault("accessToken")?.ToString() ?? "", v = s.GetValueOrDefault("apiVersion")?.ToString() ?? "2024-01";
        // A missing or non-numeric timeoutMs gives 15000, so "abc" becomes 15000 while "5000"
        // stays 5000.
        int timeout = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out int tv) ? tv : 15000;
        string pid = s.GetValueOrDefault("productId")?.ToString() ?? "";
        object? input = ResolveInput(node, ctx);
        // The setting wins, and the input's productId is used only when the setting is empty;
        // ToString on a JSON number such as 123 yields "123".
        if (input is JsonElement je && je.ValueKind == JsonValueKind.Object && string.IsNullOrEmpty(pid) && je.TryGetProperty("productId", out var p)) pid = p.ToString();

        // Runs before validation, so a dry run succeeds even without domain, token or product ID.
        if (ctx.ExecutionMode == ExecutionMode.DryRun) return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { productId = pid, title = "Sample Product", handle = "sample-product", status = "active", vendor = "ACME", price = "29.99", totalQuantity = 50, variants = new object[] { new { id = 1L, title = "Default", price = "29.99", sku = "SKU-001", quantity = 50 } }, dryRun = true, success = true });
        if (string.IsNullOrWhiteSpace(d) || string.IsNullOrWhiteSpace(t)) return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Shopify: shopDomain and accessToken are required.");
        if (string.IsNullOrWhiteSpace(pid)) return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Product ID is required.");

        string url = ShopifyHelper.BaseUrl(d, v) + "/products/" + pid + ".json";
        // The token is applied to the request through the callback; on failure the helper's error
        // message becomes the step's failure text.
        var (ok, _, resp, err) = await ECommerceHttpHelper.SendAsync("GET", url, null, c => ShopifyHelper.Auth(c, t), timeout, ct);
        if (!ok) return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, err!);
        // The body must be an object holding a "product" property; anything else ends at the
        // unexpected-format failure below.
        if (resp is JsonElement je2 && je2.ValueKind == JsonValueKind.Object && je2.TryGetProperty("product", out var pr))
        {
            var variants = new List<object>(); long tq = 0; string price = "";
            // Missing quantities count as 0 and missing prices as "0"; for variants with stock 3
            // and 7 priced "10.00" and "12.00", totalQuantity is 10 and price is "10.00".
            if (pr.TryGetProperty("variants", out var va) && va.ValueKind == JsonValueKind.Array) foreach (var vv in va.EnumerateArray()) { long q = vv.TryGetProperty("inventory_quantity", out var iq) ? iq.GetInt64() : 0; tq += q; string variantPrice = vv.TryGetProperty("price", out var pp) ? pp.GetString() ?? "0" : "0"; if (string.IsNullOrEmpty(price)) price = variantPrice; variants.Add(new { id = vv.TryGetProperty("id", out var tid) ? tid.GetInt64() : 0, title = vv.TryGetProperty("title", out var t2) ? t2.GetString() ?? "" : "", price = variantPrice, sku = vv.TryGetProperty("sku", out var sk) ? sk.GetString() ?? "" : "", quantity = q }); }
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new {
                productId = pr.TryGetProperty("id", out var pid2) ? pid2.GetInt64() : 0,
                title = pr.TryGetProperty("title", out var ti) ? ti.GetString() ?? "" : "",
                handle = pr.TryGetProperty("handle", out var h) ? h.GetString() ?? "" : "",
                status = pr.TryGetProperty("status", out var st) ? st.GetString() ?? "" : "",
                vendor = pr.TryGetProperty("vendor", out var ve) ? ve.GetString() ?? "" : "",
                price,
                totalQuantity = tq,
                variants,
                success = true
            });
        }
        return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Unexpected response format from Shopify.");
    }
}
