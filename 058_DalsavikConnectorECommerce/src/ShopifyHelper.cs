/*
 * Runs the create-product capability. It reads connection and product fields from the node's
 * settings by string key, and the resolved step input may supply the title and price when those
 * settings are empty. In replay mode it returns a fixed simulated product without validating or
 * calling out. Otherwise it checks the required fields, builds a snake_case product object and
 * POSTs it through ECommerceHttpHelper.SendAsync. A callback passed to SendAsync attaches the
 * access-token header. ExtractProductResult then flattens the "product" object in the reply into
 * the step's output.
 */
using System.Text.Json;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.ECommerce;

internal static class ShopifyHelper
{
    // A shopDomain given with its scheme (e.g. http://127.0.0.1:5000 for a local shop) is used as written.
    internal static string BaseUrl(string domain, string version) =>
        $"{(domain.Contains("://") ? "" : "https://")}{domain.TrimEnd('/')}/admin/api/{version}";

    /// <summary>
    /// Adds the token to the client's DefaultRequestHeaders, so it goes with every request made on
    /// that client. Because TryAddWithoutValidation is used, the header parser does not check the
    /// token's format.
    /// </summary>
    internal static void Auth(System.Net.Http.HttpClient c, string token) =>
        c.DefaultRequestHeaders.TryAddWithoutValidation("X-Shopify-Access-Token", token);
}

/// <summary>shopify.createProduct — POST /admin/api/{version}/products.json</summary>
public sealed class ShopifyCreateProductExecutor : CapabilityExecutor
{
    /// <summary>
    /// These two ids match the ConnectorId and CapabilityId declared in ShopifyConnectorDefinition.
    /// </summary>
    public override string ConnectorId => "shopify";
    public override string CapabilityId => "shopify.createProduct";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        // A missing setting becomes "" here, which is why the later checks test for empty values
        // rather than null.
        var s = node.Settings;
        var domain = s.GetValueOrDefault("shopDomain")?.ToString() ?? "";
        var token = s.GetValueOrDefault("accessToken")?.ToString() ?? "";
        var version = s.GetValueOrDefault("apiVersion")?.ToString() ?? "2024-01";
        // A missing or non-integer value, such as "15s", falls back to 15000 ms.
        var timeoutMs = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out var tm) ? tm : 15000;

        var title = s.GetValueOrDefault("title")?.ToString() ?? "";
        var bodyHtml = s.GetValueOrDefault("bodyHtml")?.ToString() ?? "";
        var vendor = s.GetValueOrDefault("vendor")?.ToString() ?? "";
        var productType = s.GetValueOrDefault("productType")?.ToString() ?? "";
        var price = s.GetValueOrDefault("price")?.ToString() ?? "";
        var sku = s.GetValueOrDefault("sku")?.ToString() ?? "";
        // "draft" is used only when the key is absent. An explicit empty string stays empty and is
        // still sent as the status.
        var status = s.GetValueOrDefault("productStatus")?.ToString() ?? "draft";
        var tags = s.GetValueOrDefault("tags")?.ToString() ?? "";

        // Input only fills gaps: its title or price is used only when the matching setting is
        // empty and the input is a JSON object.
        var input = ResolveInput(node, ctx);
        if (input is JsonElement je && je.ValueKind == JsonValueKind.Object && je.TryGetProperty("title", out var tEl) && string.IsNullOrEmpty(title)) title = tEl.GetString() ?? title;
        // ToString keeps the raw JSON text, so a numeric 29.99 in the input becomes the string
        // "29.99".
        if (input is JsonElement je2 && je2.ValueKind == JsonValueKind.Object && je2.TryGetProperty("price", out var pEl) && string.IsNullOrEmpty(price)) price = pEl.ToString();

        // Replay returns before validation and before any request. It builds the handle by
        // lowercasing the title and turning spaces into hyphens, so "Premium Widget" becomes
        // "premium-widget".
        if (ctx.ExecutionMode == Dalsavik.Core.Engine.ExecutionMode.Replay)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { productId = 1234567890L, title = title, handle = title.ToLowerInvariant().Replace(' ', '-'),
                      status = status, vendor = vendor, productUrl = $"https://{domain}/admin/products/1234567890", ok = true, simulated = true });

        // Missing credentials are checked before the title, so a node lacking both reports only
        // the credential error.
        if (string.IsNullOrWhiteSpace(domain) || string.IsNullOrWhiteSpace(token))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Shopify: shopDomain and accessToken are required.");
        if (string.IsNullOrWhiteSpace(title))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Product title is required.");

        // Title and status are always sent. Every other field is added only when it is non-empty,
        // which leaves it out of the request entirely.
        var product = new Dictionary<string, object?> { ["title"] = title, ["status"] = status };
        if (!string.IsNullOrEmpty(bodyHtml)) product["body_html"] = bodyHtml;
        if (!string.IsNullOrEmpty(vendor)) product["vendor"] = vendor;
        if (!string.IsNullOrEmpty(productType)) product["product_type"] = productType;
        if (!string.IsNullOrEmpty(tags)) product["tags"] = tags;
        // Price "29.99" with no SKU produces variants = [{ price: "29.99" }]. With neither price
        // nor SKU set, no variants key is sent.
        if (!string.IsNullOrEmpty(price) || !string.IsNullOrEmpty(sku))
        {
            var variant = new Dictionary<string, object?>();
            if (!string.IsNullOrEmpty(price)) variant["price"] = price;
            if (!string.IsNullOrEmpty(sku)) variant["sku"] = sku;
            product["variants"] = new[] { variant };
        }

        var body = new { product = product };
        var url = ShopifyHelper.BaseUrl(domain, version) + "/products.json";
        // The request body is wrapped under a "product" root. The second tuple element is not used
        // here.
        var (ok, _, respBody, error) = await ECommerceHttpHelper.SendAsync("POST", url, body,
            c => ShopifyHelper.Auth(c, token), timeoutMs, ct);
        // On failure, the helper's error text becomes the step's failure message.
        if (!ok) return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, error!);
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, ExtractProductResult(respBody!, domain));
    }

    internal static object ExtractProductResult(object body, string domain)
    {
        // The product id is read with GetInt64, and a missing id becomes 0. The admin URL is built
        // from the domain string as the user entered it.
        if (body is JsonElement je && je.ValueKind == JsonValueKind.Object && je.TryGetProperty("product", out var product))
        {
            var id = product.TryGetProperty("id", out var idEl) ? idEl.GetInt64() : 0;
            return new { productId = id,
                title = product.TryGetProperty("title", out var titleEl) ? titleEl.GetString() ?? "" : "",
                handle = product.TryGetProperty("handle", out var hEl) ? hEl.GetString() ?? "" : "",
                status = product.TryGetProperty("status", out var stEl) ? stEl.GetString() ?? "" : "",
                vendor = product.TryGetProperty("vendor", out var vEl) ? vEl.GetString() ?? "" : "",
                productUrl = $"https://{domain}/admin/products/{id}",
                ok = true,
            };
        }
        // A reply with no "product" object still yields an output with the same keys, a productId
        // of 0 and empty strings.
        return new { productId = 0L, title = "", handle = "", status = "", vendor = "", productUrl = "", ok = true };
    }
}
