/*
 * Reads the stock level of one product from a Magento shop. It gathers the connection settings and
 * a SKU, checks them, and in validation mode returns placeholder values without any network call.
 * Otherwise it sends one bearer-authenticated GET for the product's stock item and turns the JSON
 * reply into a quantity and an in-stock flag. It also passes the raw reply along as data.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.ECommerce;

/// <summary>
/// magento.getStockLevel
///
/// Fetches the current stock quantity for a product by SKU from the Magento stockItems API.
///
/// Required node settings:
///   baseUrl     — Shop root URL, e.g. https://shop.example.com
///   adminToken  — Integration bearer token
///   sku         — Product SKU to look up
///
/// Outputs: platform ("magento"), sku, quantity (int), data, inStock (bool).
/// </summary>
public sealed class MagentoGetStockExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "ecommerce";
    public override string CapabilityId => "magento.getStockLevel";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var baseUrl   = s.GetValueOrDefault("baseUrl")?.ToString()?.TrimEnd('/');
        var token     = s.GetValueOrDefault("adminToken")?.ToString();
        // A missing or non-numeric timeoutMs, such as "abc", falls back to 15000.
        var timeoutMs = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out var t) ? t : 15000;

        var input = ResolveInput(node, ctx);
        // The sku setting wins over the input. Only a null setting falls through to the input's
        // sku and then productCode, so a blank setting is not replaced and fails the check below.
        var sku = s.GetValueOrDefault("sku")?.ToString()
                  ?? ECommerceHttpHelper.ResolveField(input, "sku")
                  ?? ECommerceHttpHelper.ResolveField(input, "productCode");

        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(token))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Magento: baseUrl and adminToken are required.");
        if (string.IsNullOrWhiteSpace(sku))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Magento: 'sku' is required.");

        // Validation runs after the checks, so missing settings still fail, and it returns before
        // any request is made.
        if (ctx.ExecutionMode == ExecutionMode.Validation)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                platform = "magento",
                sku, quantity = 0d, inStock = false, validationMode = true
            });

        // The SKU is percent-escaped, so one containing a slash or space stays a single path
        // segment.
        var url = $"{baseUrl}/rest/V1/products/{Uri.EscapeDataString(sku)}/stockItems/1";
        var (ok, status, data, error) = await ECommerceHttpHelper.SendAsync(
            "GET", url, null,
            c => ECommerceHttpHelper.ApplyBearer(c, token!),
            timeoutMs, ct);

        if (!ok)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                $"Magento getStockLevel failed — {error}");

        // quantity and inStock come from the stock item's qty and is_in_stock fields.
        var item = data is System.Text.Json.JsonElement el && el.ValueKind == System.Text.Json.JsonValueKind.Object ? el : default;
        // A default JsonElement has an undefined ValueKind, and the != default checks keep
        // TryGetProperty from being called on it. A non-object reply therefore gives quantity 0
        // and inStock false. inStock is true only for a JSON true literal, not for 1 or "true".
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
        {
            platform = "magento",
            sku,
            quantity = item.ValueKind != default && item.TryGetProperty("qty", out var q) && q.TryGetDouble(out var qd) ? qd : 0d,
            data,
            inStock = item.ValueKind != default && item.TryGetProperty("is_in_stock", out var st) && st.ValueKind == System.Text.Json.JsonValueKind.True
        });
    }
}
