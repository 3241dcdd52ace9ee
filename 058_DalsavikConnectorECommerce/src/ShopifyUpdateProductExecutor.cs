/*
 * Partially updates a Shopify product, sending only the title, body HTML, status and tags that are
 * non-empty together with the numeric product ID. The ID comes from settings or, when blank, from
 * the upstream input's productId. A dry run echoes the ID, title and status, with "active" as the
 * default status, plus an admin URL, without needing credentials. The live result is shaped by the
 * static ExtractProductResult of the create-product executor, which takes the raw response and the
 * domain.
 */
using System.Net.Http;
using System.Text.Json;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
namespace Dalsavik.Connector.ECommerce;
public sealed class ShopifyUpdateProductExecutor : CapabilityExecutor
{
    public override string ConnectorId => "shopify";
    public override string CapabilityId => "shopify.updateProduct";
    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance? device, Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        IReadOnlyDictionary<string, object?> s = node.Settings;
        string domain = s.GetValueOrDefault("shopDomain")?.ToString() ?? "", token = s.GetValueOrDefault("accessToken")?.ToString() ?? "", ver = s.GetValueOrDefault("apiVersion")?.ToString() ?? "2024-01";
        int timeout = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out int tv) ? tv : 15000;
        string pid = s.GetValueOrDefault("productId")?.ToString() ?? "", tt = s.GetValueOrDefault("title")?.ToString() ?? "", bh = s.GetValueOrDefault("bodyHtml")?.ToString() ?? "", ps = s.GetValueOrDefault("productStatus")?.ToString() ?? "", tg = s.GetValueOrDefault("tags")?.ToString() ?? "";
        object? input = ResolveInput(node, ctx);
        if (input is JsonElement je && je.ValueKind == JsonValueKind.Object && string.IsNullOrEmpty(pid) && je.TryGetProperty("productId", out var p)) pid = p.ToString();

        if (ctx.ExecutionMode == ExecutionMode.DryRun) return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { productId = pid, title = tt, bodyHtml = "", status = string.IsNullOrEmpty(ps) ? "active" : ps, tags = "", url = $"https://{domain}/admin/products/{pid}", dryRun = true, success = true });
        if (string.IsNullOrWhiteSpace(domain) || string.IsNullOrWhiteSpace(token)) return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Shopify: shopDomain and accessToken are required.");
        if (string.IsNullOrWhiteSpace(pid)) return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Product ID is required.");
        if (!long.TryParse(pid, out long lpid)) return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, $"Invalid product ID: '{pid}'");

        // The ID is seeded first, so a count of 1 means no field was given; with only tags set to
        // "sale" the count is 2 and the update goes ahead.
        var payload = new Dictionary<string, object?> { ["id"] = lpid };
        // An empty setting counts as unset, so this code cannot clear a field by sending an empty
        // value.
        if (!string.IsNullOrEmpty(tt)) payload["title"] = tt;
        if (!string.IsNullOrEmpty(bh)) payload["body_html"] = bh;
        if (!string.IsNullOrEmpty(ps)) payload["status"] = ps;
        if (!string.IsNullOrEmpty(tg)) payload["tags"] = tg;
        if (payload.Count <= 1) return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "At least one field must be provided for update.");
        string url = ShopifyHelper.BaseUrl(domain, ver) + "/products/" + pid + ".json";
        // Shopify expects the fields wrapped under a "product" key, sent with PUT to the product's
        // own endpoint.
        var (ok, _, resp, err) = await ECommerceHttpHelper.SendAsync("PUT", url, new { product = payload }, c => ShopifyHelper.Auth(c, token), timeout, ct);
        if (!ok) return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, err!);
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, ShopifyCreateProductExecutor.ExtractProductResult(resp, domain));
    }
}
