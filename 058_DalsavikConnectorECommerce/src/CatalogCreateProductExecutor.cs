/*
 * Creates one product in an online store catalog as a workflow step. It reads the product fields
 * from the node settings and fills a blank name, price or SKU from the step's resolved JSON input.
 * In design mode it returns a fixed sample result; otherwise it checks the required values and
 * dispatches on the platform string. Each of the four platform builders shapes its own request
 * body, POSTs it through ECommerceHttpHelper, and passes the response to ExtractResult.
 * ExtractResult maps it to one common result shape, so later steps see the same fields whichever
 * platform was used.
 */
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using System.Text.Json;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.ECommerce;

public sealed class CatalogCreateProductExecutor : CapabilityExecutor
{
    public override string ConnectorId => "productCatalog";
    public override string CapabilityId => "catalog.createProduct";

    /// <summary>
    /// The result comes from a fixed order: settings, then input fallback, then design
    /// short-circuit, then validation, then dispatch. An exception thrown from platform config, a
    /// builder or result extraction is caught below and becomes a generic failure.
    /// </summary>
    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var settings = node.Settings;
        var platform = settings.GetValueOrDefault("platform")?.ToString() ?? "";
        var siteUrl = settings.GetValueOrDefault("siteUrl")?.ToString() ?? "";
        var apiKey = settings.GetValueOrDefault("apiKey")?.ToString() ?? "";
        var apiSecret = settings.GetValueOrDefault("apiSecret")?.ToString() ?? "";
        // A missing or non-integer value falls back to 15000, so "abc" becomes 15000. A value such
        // as "0" or "-5" parses and passes through unchanged.
        var timeoutMs = int.TryParse(settings.GetValueOrDefault("timeoutMs")?.ToString(), out var tm) ? tm : 15000;
        var name = settings.GetValueOrDefault("name")?.ToString() ?? "";
        var description = settings.GetValueOrDefault("description")?.ToString() ?? "";
        var shortDescription = settings.GetValueOrDefault("shortDescription")?.ToString() ?? "";
        var sku = settings.GetValueOrDefault("sku")?.ToString() ?? "";
        var regularPrice = settings.GetValueOrDefault("regularPrice")?.ToString() ?? "";
        var salePrice = settings.GetValueOrDefault("salePrice")?.ToString() ?? "";
        // The "draft" default applies only when the key is absent or null; an empty string stays
        // empty. Magento and OpenCart treat only "publish" as enabled.
        var productStatus = settings.GetValueOrDefault("productStatus")?.ToString() ?? "draft";
        var categories = settings.GetValueOrDefault("categories")?.ToString() ?? "";
        var weight = settings.GetValueOrDefault("weight")?.ToString() ?? "";

        // Input only fills gaps, since settings win whenever non-empty. Note that input "price"
        // feeds regularPrice. JsonElement.ToString returns a string's raw value, so 19.5 becomes
        // "19.5" and "abc" becomes abc.
        var resolvedInput = ResolveInput(node, ctx);
        if (resolvedInput is JsonElement inputEl && inputEl.ValueKind == JsonValueKind.Object)
        {
            if (string.IsNullOrEmpty(name) && inputEl.TryGetProperty("name", out var n))
                name = n.ToString();
            if (string.IsNullOrEmpty(regularPrice) && inputEl.TryGetProperty("price", out var p))
                regularPrice = p.ToString();
            if (string.IsNullOrEmpty(sku) && inputEl.TryGetProperty("sku", out var s))
                sku = s.ToString();
        }

        // This return comes before validation, so a design run succeeds without credentials or a
        // name and sends no request.
        if (ctx.ExecutionMode == ExecutionMode.Design)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                productId = "42", name, sku, regularPrice, status = productStatus, platform, created = true, designTime = true
            });

        // apiSecret is not checked here; only platform, site URL and API key must be non-blank.
        if (string.IsNullOrWhiteSpace(platform) || string.IsNullOrWhiteSpace(siteUrl) || string.IsNullOrWhiteSpace(apiKey))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Platform, site URL, and API key are required.");
        // This check runs after the input fallback, so a name supplied only by the input passes.
        if (string.IsNullOrWhiteSpace(name))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Product name is required.");

        try
        {
            // Platform config is built before the switch. An unknown platform therefore reaches
            // this call first, and any exception it throws yields the generic message rather than
            // "Unsupported platform".
            var (baseUrl, auth) = CatalogHelper.GetPlatformConfig(platform, siteUrl, apiKey, apiSecret);
            // Matching is exact and case-sensitive, so "WooCommerce" falls to the default branch.
            switch (platform)
            {
                case "woocommerce": return await CreateWoo(node, baseUrl, auth, timeoutMs, name, description, shortDescription, sku, regularPrice, salePrice, productStatus, categories, weight, ct);
                case "magento": return await CreateMagento(node, baseUrl, auth, timeoutMs, name, description, sku, regularPrice, productStatus, weight, ct);
                case "prestashop": return await CreatePresta(node, baseUrl, auth, timeoutMs, name, description, sku, regularPrice, ct);
                case "opencart": return await CreateOpenCart(node, baseUrl, auth, timeoutMs, name, description, sku, regularPrice, productStatus, ct);
                default: return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, $"Unsupported platform: {platform}");
            }
        }
        catch (Exception ex)
        {
            // The exception goes to FailUser at Warning level while the user only sees this
            // generic text.
            return FailUser(node, "Unable to create the product. Check platform credentials and product fields.", ex, LogLevel.Warning, null);
        }
    }

    private static async Task<StepOutcome> CreateWoo(NodeInstance node, string baseUrl, Action<HttpClient> auth, int timeout, string name, string desc, string shortDesc, string sku, string price, string sale, string status, string cats, string weight, CancellationToken ct)
    {
        // These six fields are always sent, even when empty; the optional ones below are added
        // only when non-empty.
        var body = new Dictionary<string, object?>
        {
            ["name"] = name, ["description"] = desc, ["short_description"] = shortDesc,
            ["sku"] = sku, ["regular_price"] = price, ["status"] = status,
        };
        if (!string.IsNullOrEmpty(sale)) body["sale_price"] = sale;
        if (!string.IsNullOrEmpty(weight)) body["weight"] = weight;
        // Categories are a comma list of numeric ids, so "12, x, 7" becomes [{id:12},{id:7}].
        // Non-integers are dropped without error, and a list with no numbers still sends an empty
        // array.
        if (!string.IsNullOrEmpty(cats))
            body["categories"] = cats.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(c => int.TryParse(c, out _)).Select(c => new { id = int.Parse(c) }).ToArray();

        // Only the success flag and response body are used from the helper's result tuple.
        var (ok, _, respBody, _) = await ECommerceHttpHelper.SendAsync("POST", $"{baseUrl}/products", body, auth, timeout, ct);
        if (!ok) return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Unable to complete the WooCommerce request. Check credentials and product data.");
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, ExtractResult(respBody, "woocommerce", "id", "name", "sku", "regular_price", "status"));
    }

    private static async Task<StepOutcome> CreateMagento(NodeInstance node, string baseUrl, Action<HttpClient> auth, int timeout, string name, string desc, string sku, string price, string status, string weight, CancellationToken ct)
    {
        // Price and weight are parsed with the invariant culture, and an empty or unparsable value
        // becomes 0. Status maps "publish" to 1 and anything else, including "draft", to 0.
        var body = new
        {
            product = new Dictionary<string, object?>
            {
                ["sku"] = sku, ["name"] = name, ["price"] = decimal.TryParse(price, System.Globalization.CultureInfo.InvariantCulture, out var p) ? p : 0m, ["status"] = status == "publish" ? 1 : 0,
                ["attribute_set_id"] = 4, ["type_id"] = "simple", ["weight"] = decimal.TryParse(weight, System.Globalization.CultureInfo.InvariantCulture, out var w) ? w : 0m
            }
        };
        var (ok, _, respBody, _) = await ECommerceHttpHelper.SendAsync("POST", $"{baseUrl}/products", body, auth, timeout, ct);
        if (!ok) return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Unable to complete the Magento request. Check credentials and product data.");
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, ExtractResult(respBody, "magento", "id", "name", "sku", "price", "status"));
    }

    private static async Task<StepOutcome> CreatePresta(NodeInstance node, string baseUrl, Action<HttpClient> auth, int timeout, string name, string desc, string sku, string price, CancellationToken ct)
    {
        // Name and description are sent as arrays of id/value entries, and price stays the raw
        // string. The product is always sent active, whatever productStatus says.
        var body = new
        {
            product = new Dictionary<string, object?>
            {
                ["name"] = new[] { new { id = 1, value = name } },
                ["description"] = new[] { new { id = 1, value = desc } },
                ["reference"] = sku, ["price"] = price, ["active"] = "1"
            }
        };
        // The output_format=JSON query asks for a JSON reply, which ExtractResult needs because it
        // only reads JSON objects.
        var url = $"{baseUrl}/products?output_format=JSON";
        var (ok, _, respBody, _) = await ECommerceHttpHelper.SendAsync("POST", url, body, auth, timeout, ct);
        if (!ok) return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Unable to complete the PrestaShop request. Check credentials and product data.");
        // PrestaShop keeps the SKU in "reference" and the status in "active", so those field names
        // are passed for extraction.
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, ExtractResult(respBody, "prestashop", "id", "name", "reference", "price", "active"));
    }

    private static async Task<StepOutcome> CreateOpenCart(NodeInstance node, string baseUrl, Action<HttpClient> auth, int timeout, string name, string desc, string sku, string price, string status, CancellationToken ct)
    {
        // OpenCart takes the SKU as "model" and the status as the string "1" or "0". Name and
        // description are nested in product_description.
        var body = new Dictionary<string, object?>
        {
            ["model"] = sku, ["price"] = price, ["status"] = status == "publish" ? "1" : "0",
            ["product_description"] = new[] { new { language_id = 1, name, description = desc } }
        };
        var (ok, _, respBody, _) = await ECommerceHttpHelper.SendAsync("POST", $"{baseUrl}/products", body, auth, timeout, ct);
        if (!ok) return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Unable to complete the OpenCart request. Check credentials and product data.");
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, ExtractResult(respBody, "opencart", "product_id", "name", "model", "price", "status"));
    }

    /// <summary>
    /// The caller supplies each platform's field names, and the result always uses productId, name,
    /// sku, price, status, platform and created.
    /// </summary>
    internal static object? ExtractResult(object? body, string platform, string idField, string nameField, string skuField, string priceField, string statusField)
    {
        if (body is JsonElement json && json.ValueKind == JsonValueKind.Object)
        {
            // Replies wrapped in a "product" object are unwrapped; otherwise the root object is
            // read directly.
            var p = json.TryGetProperty("product", out var pp) ? pp : json;
            var id = p.TryGetProperty(idField, out var ii) ? ii.ToString() : "";
            // String names are unquoted; other kinds, such as an array of localized entries, come
            // out as raw JSON text.
            var nameVal = p.TryGetProperty(nameField, out var nn) ? (nn.ValueKind == JsonValueKind.String ? nn.GetString() : nn.ToString()) : "";
            // GetString returns null for a JSON null, which becomes "" below. A number here makes
            // GetString throw, and ExecuteAsync's catch turns that into the generic failure.
            var sku = p.TryGetProperty(skuField, out var ss) ? ss.GetString() : "";
            var price = p.TryGetProperty(priceField, out var pr) ? pr.ToString() : "";
            var status = p.TryGetProperty(statusField, out var st) ? st.ToString() : "";
            return new { productId = id, name = nameVal ?? "", sku = sku ?? "", price, status, platform, created = true };
        }
        // A non-object body still reports created = true with empty fields, because the request
        // itself already succeeded.
        return new { productId = "", name = "", sku = "", price = "", status = "", platform, created = true };
    }
}
