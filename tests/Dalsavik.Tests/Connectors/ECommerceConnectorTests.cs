using Dalsavik.Core.Engine;
using Dalsavik.Stubs.ECommerceShop;
using Dalsavik.Tests.Engine;

namespace Dalsavik.Tests.Connectors;

/// <summary>E-commerce, product catalog, WordPress and Shopify nodes against the stubs/ECommerceShop stand-in.</summary>
public class ECommerceConnectorTests : IAsyncLifetime
{
    /// <summary>
    /// The stub accepts only these credentials; the tests below repeat the same strings and must
    /// stay in step with them.
    /// </summary>
    private static readonly ECommerceShopServer.Credentials Cred = new("ck_1", "cs_1", "mage-token", "oc-key", "PS-KEY", "editor", "app pass", "shpat_1");
    private ECommerceShopServer _shop = null!;

    /// <summary>
    /// xUnit builds a new class instance per test, so each test gets a fresh shop, and seeded stock
    /// and orders never carry over.
    /// </summary>
    public async Task InitializeAsync() => _shop = await ECommerceShopServer.StartAsync(Cred);
    public async Task DisposeAsync() => await _shop.DisposeAsync();

    [Fact]
    public async Task Stock_is_set_and_read_on_each_platform()
    {
        // Add returns the stub's live product objects, so Stock is read after the run to see what
        // the nodes changed.
        var mug = _shop.Add("MUG-1", "Mug", "9.50", 10);
        var cap = _shop.Add("CAP-1", "Cap", "15.00", 3);
        var tee = _shop.Add("TEE-1", "Tee", "20.00", 7);
        var woo = new Dictionary<string, object?> { ["siteUrl"] = _shop.BaseUrl, ["consumerKey"] = "ck_1", ["consumerSecret"] = "cs_1" };
        var mage = new Dictionary<string, object?> { ["baseUrl"] = _shop.BaseUrl, ["adminToken"] = "mage-token" };
        using var h = new EngineHarness();
        // Node ids run n1 to n7 in chain order.
        var ctx = await h.RunApprovedAsync(EngineHarness.Chain(
            ("ecommerce.woocommerce.updateStock", new(woo) { ["sku"] = "MUG-1", ["quantity"] = "5", ["delta"] = "true" }),
            ("ecommerce.woocommerce.getStockLevel", new(woo)),
            ("ecommerce.magento.updateStock", new(mage) { ["sku"] = "CAP-1", ["quantity"] = "12" }),
            ("ecommerce.magento.getStockLevel", new(mage) { ["sku"] = "CAP-1" }),
            ("ecommerce.opencart.updateStock", new() { ["baseUrl"] = _shop.BaseUrl, ["apiKey"] = "oc-key", ["productId"] = tee.Id.ToString(), ["quantity"] = "-2", ["delta"] = "true" }),
            ("ecommerce.prestashop.updateStock", new() { ["baseUrl"] = _shop.BaseUrl, ["apiKey"] = "PS-KEY", ["productId"] = cap.Id.ToString(), ["quantity"] = "4", ["delta"] = "true" }),
            ("ecommerce.prestashop.getStockLevel", new() { ["baseUrl"] = _shop.BaseUrl, ["apiKey"] = "PS-KEY", ["productId"] = cap.Id.ToString() })));

        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        // WooCommerce with delta: 10 + 5 = 15.
        Assert.Equal(15, mug.Stock);
        Assert.Equal("15", ctx.Out("n2").GetProperty("stockQuantity").GetString());
        // Magento reports quantity as a number, WooCommerce as a string. Without delta the set is
        // absolute: 3 becomes 12.
        Assert.Equal(12d, ctx.Out("n4").GetProperty("quantity").GetDouble());
        Assert.True(ctx.Out("n4").GetProperty("inStock").GetBoolean());
        // OpenCart with delta: 7 - 2 = 5.
        Assert.Equal(5, tee.Stock);
        // PrestaShop adds to Magento's absolute value: 12 + 4 = 16.
        Assert.Equal(16, cap.Stock);
        Assert.Equal("16", ctx.Out("n7").GetProperty("data").GetProperty("stock_availables")[0].GetProperty("quantity").GetString());
    }

    [Fact]
    public async Task Catalog_creates_updates_reads_and_lists_products_and_orders()
    {
        // Only order 501 is "processing", so listOrders filtered on that status counts 1.
        _shop.Orders.Add(new(501, "processing", "42.00", "ana@example.org"));
        _shop.Orders.Add(new(502, "completed", "10.00", "ion@example.org"));
        var cat = new Dictionary<string, object?> { ["platform"] = "woocommerce", ["siteUrl"] = _shop.BaseUrl, ["apiKey"] = "ck_1", ["apiSecret"] = "cs_1" };
        using var h = new EngineHarness();
        // The product is created in its own run so its id can be fed into the settings of the next
        // chain.
        var created = await h.RunApprovedAsync(EngineHarness.Chain(("productCatalog.catalog.createProduct", new(cat) { ["name"] = "Lamp", ["sku"] = "LAMP-1", ["regularPrice"] = "30" })));
        Assert.Equal(WorkflowRunState.Completed, created.State);
        var id = created.Out("n1").GetProperty("productId").GetString();
        var ctx = await h.RunApprovedAsync(EngineHarness.Chain(
            ("productCatalog.catalog.updateProduct", new(cat) { ["productId"] = id, ["regularPrice"] = "35", ["productStatus"] = "publish" }),
            ("productCatalog.catalog.getProduct", new(cat) { ["productId"] = id }),
            ("productCatalog.catalog.listProducts", new(cat) { ["search"] = "lamp" }),
            ("productCatalog.catalog.listOrders", new(cat) { ["orderStatus"] = "processing" })));

        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        // getProduct shows the update, 30 becomes 35.
        Assert.Equal("35", ctx.Out("n2").GetProperty("price").GetString());
        Assert.Equal("publish", ctx.Out("n2").GetProperty("status").GetString());
        // The shop starts empty in each test, so the search returns only the lamp just created.
        Assert.Equal("LAMP-1", Assert.Single(ctx.Out("n3").GetProperty("products").EnumerateArray()).GetProperty("sku").GetString());
        Assert.Equal(1, ctx.Out("n4").GetProperty("count").GetInt32());
    }

    [Fact]
    public async Task WordPress_posts_pages_and_media()
    {
        var wp = new Dictionary<string, object?> { ["siteUrl"] = _shop.BaseUrl, ["username"] = "editor", ["appPassword"] = "app pass" };
        // uploadMedia takes a name relative to the data folder under the base directory. A unique
        // name keeps parallel runs apart.
        var dataDir = Path.Combine(AppContext.BaseDirectory, "data");
        Directory.CreateDirectory(dataDir);
        var file = $"upload-{Guid.NewGuid():N}.png";
        // Four bytes are written, which the length check on the stored media expects.
        await File.WriteAllBytesAsync(Path.Combine(dataDir, file), [0x89, 0x50, 0x4E, 0x47]);
        using var h = new EngineHarness();
        var post = await h.RunApprovedAsync(EngineHarness.Chain(("wordpress.wp.createPost", new(wp) { ["title"] = "Spring Sale", ["content"] = "20% off" })));
        var postId = post.Out("n1").GetProperty("postId").GetInt64();
        var ctx = await h.RunApprovedAsync(EngineHarness.Chain(
            ("wordpress.wp.updatePost", new(wp) { ["postId"] = postId.ToString(), ["postStatus"] = "publish" }),
            ("wordpress.wp.listPosts", new(wp) { ["filterStatus"] = "publish" }),
            ("wordpress.wp.createPage", new(wp) { ["title"] = "Shipping" }),
            ("wordpress.wp.uploadMedia", new(wp) { ["filePath"] = file })));
        // The file is deleted before the asserts, so a failing assertion does not leave it behind.
        File.Delete(Path.Combine(dataDir, file));

        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        // The status is read from the stub's store, not from node output.
        Assert.Equal("publish", _shop.Posts[postId]["status"]!.ToString());
        Assert.Contains("Spring Sale", ctx.Out("n2").GetRawText());
        Assert.Equal("Shipping", ctx.Out("n3").GetProperty("title").GetString());
        var media = ctx.Out("n4");
        Assert.Equal("image/png", media.GetProperty("mimeType").GetString());
        Assert.Equal(4, _shop.Media[media.GetProperty("id").GetInt64()].Bytes.Length);
    }

    [Fact]
    public async Task Shopify_products_inventory_and_orders()
    {
        // One seeded order, so listOrders counts 1.
        _shop.Orders.Add(new(901, "open", "12.00", "eva@example.org"));
        var shop = new Dictionary<string, object?> { ["shopDomain"] = _shop.BaseUrl, ["accessToken"] = "shpat_1" };
        using var h = new EngineHarness();
        var created = await h.RunApprovedAsync(EngineHarness.Chain(("shopify.shopify.createProduct", new(shop) { ["title"] = "Candle", ["price"] = "8.00", ["sku"] = "CNDL" })));
        Assert.Equal(WorkflowRunState.Completed, created.State);
        var id = created.Out("n1").GetProperty("productId").GetInt64();
        var ctx = await h.RunApprovedAsync(EngineHarness.Chain(
            ("shopify.shopify.updateProduct", new(shop) { ["productId"] = id.ToString(), ["title"] = "Soy Candle" }),
            ("shopify.shopify.updateInventory", new(shop) { ["inventoryItemId"] = (50000 + id).ToString(), ["locationId"] = "7", ["available"] = "25" }),
            ("shopify.shopify.getProduct", new(shop) { ["productId"] = id.ToString() }),
            ("shopify.shopify.listOrders", new(shop))));

        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        var product = ctx.Out("n3");
        Assert.Equal("Soy Candle", product.GetProperty("title").GetString());
        Assert.Equal(25, product.GetProperty("totalQuantity").GetInt64());
        // The price stays 8.00 because the update changed only the title.
        Assert.Equal("8.00", product.GetProperty("price").GetString());
        Assert.Equal(1, ctx.Out("n4").GetProperty("count").GetInt32());
    }

    [Fact]
    public async Task Stock_update_without_quantity_fails_and_keeps_the_stock()
    {
        var cap = _shop.Add("CAP-2", "Cap", "15.00", 8);
        using var h = new EngineHarness();
        // Without a quantity the node must fail before any write, so the stock stays at 8.
        var ctx = await h.RunApprovedAsync(EngineHarness.Chain(("ecommerce.magento.updateStock", new()
            { ["baseUrl"] = _shop.BaseUrl, ["adminToken"] = "mage-token", ["sku"] = "CAP-2" })));
        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
        Assert.Equal(8, cap.Stock);
    }

    [Fact]
    public async Task Wrong_credentials_and_unknown_sku_fail()
    {
        using var h = new EngineHarness();
        // A wrong consumer secret must dead-letter the run.
        var ctx = await h.RunApprovedAsync(EngineHarness.Chain(("ecommerce.woocommerce.getStockLevel", new()
            { ["siteUrl"] = _shop.BaseUrl, ["consumerKey"] = "ck_1", ["consumerSecret"] = "wrong", ["productId"] = "1" })));
        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
        ctx = await h.RunApprovedAsync(EngineHarness.Chain(("ecommerce.woocommerce.updateStock", new()
            { ["siteUrl"] = _shop.BaseUrl, ["consumerKey"] = "ck_1", ["consumerSecret"] = "cs_1", ["sku"] = "NOPE", ["quantity"] = "1" })));
        // The exact error text is matched.
        Assert.Contains("no product found with SKU 'NOPE'", ctx.ErrorMessage);
    }
}
