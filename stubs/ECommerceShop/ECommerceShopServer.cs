// Stand-in for the shop platforms the E-commerce connectors (058) call, one in-memory product/order/post store
// on 127.0.0.1 served in each platform's REST shape:
//   WooCommerce  /wp-json/wc/v3/products[/{id}], /orders               (Basic consumerKey:consumerSecret)
//   Magento      /rest/V1/products/{sku}/stockItems/1                  (Bearer admin token)
//   OpenCart     /api/v1/products/{id}                                 (X-Oc-Restadmin-Id)
//   PrestaShop   /api/stock_availables?filter[id_product]=, /api/stock_availables/{id}   (Basic apiKey:)
//   WordPress    /wp-json/wp/v2/posts[/{id}], /pages, /media           (Basic user:appPassword)
//   Shopify      /admin/api/{v}/products.json, /products/{id}.json, /orders.json, /inventory_levels/set.json (X-Shopify-Access-Token)
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Dalsavik.Stubs.ECommerceShop;

public sealed class ShopProduct
{
    public long Id { get; init; }
    public string Sku { get; set; } = "";
    public string Name { get; set; } = "";
    public string Price { get; set; } = "0";
    public string Status { get; set; } = "publish";
    public int Stock { get; set; }
    public string Description { get; set; } = "";
}

public sealed record ShopOrder(long Id, string Status, string Total, string Email, string Currency = "EUR")
{
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>Shopify's financial_status, from the order's status: paid once processing or completed.</summary>
    public string FinancialStatus => Status switch { "processing" or "completed" => "paid", "refunded" => "refunded", "cancelled" => "voided", _ => "pending" };
}

public sealed class ECommerceShopServer : IAsyncDisposable
{
    public sealed record Credentials(string WooKey, string WooSecret, string MagentoToken, string OpenCartKey, string PrestaKey, string WpUser, string WpPassword, string ShopifyToken);

    private readonly WebApplication _app;
    private long _nextId = 100;
    public ConcurrentDictionary<long, ShopProduct> Products { get; } = new();
    public List<ShopOrder> Orders { get; } = new();
    public ConcurrentDictionary<long, JsonObject> Posts { get; } = new();
    public ConcurrentDictionary<long, (string Name, byte[] Bytes, string Mime)> Media { get; } = new();
    public string BaseUrl => _app.Urls.First();

    public ShopProduct Add(string sku, string name, string price, int stock)
    {
        var p = new ShopProduct { Id = Interlocked.Increment(ref _nextId), Sku = sku, Name = name, Price = price, Stock = stock };
        Products[p.Id] = p;
        return p;
    }

    private ECommerceShopServer(Credentials cred, int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        _app = builder.Build();
        string Basic(string u, string p) => "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{u}:{p}"));
        _app.Use(async (c, next) =>
        {
            var path = c.Request.Path.Value ?? "";
            var auth = c.Request.Headers.Authorization.ToString();
            var allowed = path switch
            {
                _ when path.StartsWith("/wp-json/wc/") => auth == Basic(cred.WooKey, cred.WooSecret),
                _ when path.StartsWith("/wp-json/wp/") => auth == Basic(cred.WpUser, cred.WpPassword) || (c.Request.Method == "GET" && auth == ""),
                _ when path.StartsWith("/rest/V1/") => auth == $"Bearer {cred.MagentoToken}",
                _ when path.StartsWith("/api/v1/") => c.Request.Headers["X-Oc-Restadmin-Id"] == cred.OpenCartKey,
                _ when path.StartsWith("/api/") => auth == Basic(cred.PrestaKey, ""),
                _ when path.StartsWith("/admin/api/") => c.Request.Headers["X-Shopify-Access-Token"] == cred.ShopifyToken,
                _ => false,
            };
            if (!allowed) { c.Response.StatusCode = 401; await c.Response.WriteAsJsonAsync(new { code = "unauthorized" }); return; }
            await next(c);
        });

        // ── WooCommerce ──
        _app.MapGet("/wp-json/wc/v3/products", (string? sku, string? search, int? per_page) =>
            Results.Json(Products.Values.OrderBy(p => p.Id)
                .Where(p => sku is null || p.Sku == sku)
                .Where(p => search is null || p.Name.Contains(search, StringComparison.OrdinalIgnoreCase))
                .Take(per_page ?? 10).Select(Woo)));
        _app.MapGet("/wp-json/wc/v3/products/{id:long}", (long id) => Products.TryGetValue(id, out var p) ? Results.Json(Woo(p)) : NotFound());
        _app.MapPost("/wp-json/wc/v3/products", (JsonObject b) =>
        {
            // Stock starts at 0 and any stock_quantity or manage_stock in the body is ignored,
            // while WooCommerce takes them on create.
            var p = Add(b["sku"]?.ToString() ?? "", b["name"]?.ToString() ?? "", b["regular_price"]?.ToString() ?? "0", 0);
            p.Status = b["status"]?.ToString() ?? "draft";
            p.Description = b["description"]?.ToString() ?? "";
            return Results.Json(Woo(p), statusCode: 201);
        });
        _app.MapPut("/wp-json/wc/v3/products/{id:long}", (long id, JsonObject b) =>
        {
            if (!Products.TryGetValue(id, out var p)) return NotFound();
            if (b["stock_quantity"] is { } q) p.Stock = q.GetValue<int>();
            if (b["name"] is { } n) p.Name = n.ToString();
            if (b["regular_price"] is { } pr) p.Price = pr.ToString();
            if (b["status"] is { } st) p.Status = st.ToString();
            if (b["description"] is { } d) p.Description = d.ToString();
            return Results.Json(Woo(p));
        });
        _app.MapGet("/wp-json/wc/v3/orders", (string? status, int? per_page) =>
            Results.Json(Orders.Where(o => status is null || o.Status == status).Take(per_page ?? 10)
                .Select(o => new { id = o.Id, status = o.Status, total = o.Total, currency = o.Currency, billing = new { email = o.Email }, date_created = o.CreatedAt.UtcDateTime.ToString("s") })));

        // ── Magento ──
        _app.MapGet("/rest/V1/products/{sku}/stockItems/1", (string sku) => BySku(sku) is { } p ? Results.Json(MagentoStock(p)) : NotFound());
        _app.MapPut("/rest/V1/products/{sku}/stockItems/1", (string sku, JsonObject b) =>
        {
            if (BySku(sku) is not { } p) return NotFound();
            p.Stock = (int)b["stockItem"]!["qty"]!.GetValue<double>();
            return Results.Json(p.Id);
        });

        // ── OpenCart ──
        _app.MapGet("/api/v1/products/{id:long}", (long id) => Products.TryGetValue(id, out var p)
            ? Results.Json(new { product = new { product_id = p.Id, model = p.Sku, name = p.Name, price = p.Price, quantity = p.Stock.ToString() } }) : NotFound());
        _app.MapPut("/api/v1/products/{id:long}", (long id, JsonObject b) =>
        {
            if (!Products.TryGetValue(id, out var p)) return NotFound();
            p.Stock = b["quantity"]!.GetValue<int>();
            return Results.Json(new { success = true, product_id = p.Id });
        });

        // ── PrestaShop (stock_available id = 9000 + product id) ──
        _app.MapGet("/api/stock_availables", (HttpContext c) =>
        {
            var pid = long.TryParse(c.Request.Query["filter[id_product]"], out var v) ? v : -1;
            return Results.Json(new
            {
                stock_availables = Products.Values.Where(p => p.Id == pid)
                    .Select(p => new { id = 9000 + p.Id, id_product = p.Id.ToString(), id_product_attribute = "0", quantity = p.Stock.ToString() }),
            });
        });
        _app.MapPut("/api/stock_availables/{id:long}", (long id, JsonObject b) =>
        {
            if (!Products.TryGetValue(id - 9000, out var p)) return NotFound();
            p.Stock = b["stock_available"]!["quantity"]!.GetValue<int>();
            return Results.Json(new { stock_available = new { id, id_product = p.Id.ToString(), quantity = p.Stock.ToString() } });
        });

        // ── WordPress ──
        _app.MapPost("/wp-json/wp/v2/posts", (JsonObject b) => Results.Json(NewPost(b, "post"), statusCode: 201));
        _app.MapPost("/wp-json/wp/v2/pages", (JsonObject b) => Results.Json(NewPost(b, "page"), statusCode: 201));
        _app.MapPut("/wp-json/wp/v2/posts/{id:long}", (long id, JsonObject b) =>
        {
            if (!Posts.TryGetValue(id, out var post)) return NotFound();
            if (b["title"] is { } t) post["title"] = new JsonObject { ["rendered"] = t.ToString() };
            if (b["content"] is { } ct) post["content"] = new JsonObject { ["rendered"] = ct.ToString() };
            if (b["status"] is { } st) post["status"] = st.ToString();
            return Results.Text(post.ToJsonString(), "application/json");
        });
        _app.MapGet("/wp-json/wp/v2/posts", (string? status, string? search, int? per_page) =>
            Results.Text(new JsonArray(Posts.Values.Where(p => p["type"]!.ToString() == "post").OrderBy(p => p["id"]!.GetValue<long>())
                .Where(p => status is null || p["status"]!.ToString() == status)
                .Where(p => search is null || p["title"]!["rendered"]!.ToString().Contains(search, StringComparison.OrdinalIgnoreCase))
                .Take(per_page ?? 10).Select(p => (JsonNode)p.DeepClone()).ToArray()).ToJsonString(), "application/json"));
        _app.MapPost("/wp-json/wp/v2/media", async (HttpContext c) =>
        {
            using var ms = new MemoryStream();
            await c.Request.Body.CopyToAsync(ms);
            var name = c.Request.Headers.ContentDisposition.ToString().Split("filename=").LastOrDefault()?.Trim('"', ' ') ?? "upload.bin";
            var id = Interlocked.Increment(ref _nextId);
            var mime = c.Request.ContentType ?? "application/octet-stream";
            Media[id] = (name, ms.ToArray(), mime);
            return Results.Json(new { id, source_url = $"{BaseUrl}/wp-content/uploads/{name}", mime_type = mime, title = new { rendered = name } }, statusCode: 201);
        });

        // ── Shopify ──
        _app.MapPost("/admin/api/{v}/products.json", (JsonObject b) =>
        {
            var pr = b["product"]!;
            var variant = pr["variants"]?[0];
            var p = Add(variant?["sku"]?.ToString() ?? "", pr["title"]!.ToString(), variant?["price"]?.ToString() ?? "0", 0);
            p.Status = pr["status"]?.ToString() ?? "active";
            return Results.Json(new { product = Shopify(p) }, statusCode: 201);
        });
        _app.MapGet("/admin/api/{v}/products/{id:long}.json", (long id) => Products.TryGetValue(id, out var p) ? Results.Json(new { product = Shopify(p) }) : NotFound());
        _app.MapPut("/admin/api/{v}/products/{id:long}.json", (long id, JsonObject b) =>
        {
            if (!Products.TryGetValue(id, out var p)) return NotFound();
            var pr = b["product"]!;
            if (pr["title"] is { } t) p.Name = t.ToString();
            if (pr["status"] is { } s) p.Status = s.ToString();
            if (pr["body_html"] is { } h) p.Description = h.ToString();
            return Results.Json(new { product = Shopify(p) });
        });
        // With no status every order comes back, while Shopify returns only open orders by
        // default.
        _app.MapGet("/admin/api/{v}/orders.json", (string? status, string? financial_status, DateTimeOffset? created_at_min, int? limit) =>
            Results.Json(new { orders = Orders.Where(o => status is null or "any" || o.Status == status)
                .Where(o => financial_status is null or "any" || o.FinancialStatus == financial_status)
                .Where(o => created_at_min is null || o.CreatedAt >= created_at_min).Take(limit ?? 50)
                .Select(o => new { id = o.Id, name = $"#{o.Id}", email = o.Email, total_price = o.Total, financial_status = o.FinancialStatus, fulfillment_status = (string?)null,
                    created_at = o.CreatedAt.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture), currency = o.Currency }) }));
        // A product has one stock count here and location_id is only echoed back, while Shopify
        // keeps a level per location.
        _app.MapPost("/admin/api/{v}/inventory_levels/set.json", (JsonObject b) =>
        {
            var item = b["inventory_item_id"]!.GetValue<long>();
            if (!Products.TryGetValue(item - 50000, out var p)) return NotFound();
            p.Stock = b["available"]!.GetValue<int>();
            return Results.Json(new { inventory_level = new { inventory_item_id = item, location_id = b["location_id"]!.GetValue<long>(), available = p.Stock } });
        });
    }

    private static IResult NotFound() => Results.Json(new { code = "not_found" }, statusCode: 404);
    private ShopProduct? BySku(string sku) => Products.Values.FirstOrDefault(p => p.Sku == sku);
    private static object Woo(ShopProduct p) => new
    {
        id = p.Id, name = p.Name, sku = p.Sku, regular_price = p.Price, price = p.Price, status = p.Status, description = p.Description,
        manage_stock = true, stock_quantity = p.Stock, stock_status = p.Stock > 0 ? "instock" : "outofstock",
    };
    private static object MagentoStock(ShopProduct p) => new { item_id = p.Id, product_id = p.Id, stock_id = 1, qty = p.Stock, is_in_stock = p.Stock > 0 };
    private static object Shopify(ShopProduct p) => new
    {
        id = p.Id, title = p.Name, handle = p.Name.ToLowerInvariant().Replace(' ', '-'), status = p.Status, vendor = "Dalsavik", body_html = p.Description,
        variants = new[] { new { id = p.Id * 10, title = "Default Title", price = p.Price, sku = p.Sku, inventory_quantity = p.Stock, inventory_item_id = 50000 + p.Id } },
    };

    private JsonObject NewPost(JsonObject b, string type)
    {
        var id = Interlocked.Increment(ref _nextId);
        var title = b["title"]?.ToString() ?? "";
        var now = DateTimeOffset.Now;
        var post = new JsonObject
        {
            ["id"] = id, ["type"] = type, ["status"] = b["status"]?.ToString() ?? "draft", ["slug"] = title.ToLowerInvariant().Replace(' ', '-'),
            ["title"] = new JsonObject { ["rendered"] = title }, ["content"] = new JsonObject { ["rendered"] = b["content"]?.ToString() ?? "" },
            ["link"] = $"{BaseUrl}/?p={id}", ["date"] = now.DateTime.ToString("s"), ["date_gmt"] = now.UtcDateTime.ToString("s"), ["parent"] = b["parent"]?.DeepClone(),
        };
        Posts[id] = post;
        return post;
    }

    public static async Task<ECommerceShopServer> StartAsync(Credentials cred, int port = 0)
    {
        var s = new ECommerceShopServer(cred, port);
        await s._app.StartAsync();
        return s;
    }

    public async ValueTask DisposeAsync() { await _app.StopAsync(); await _app.DisposeAsync(); }
}
