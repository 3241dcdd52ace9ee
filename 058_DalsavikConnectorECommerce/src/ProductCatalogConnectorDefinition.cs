/*
 * Describes a store connector and five capability contracts for creating, updating and reading
 * products and listing orders across four shop platforms. Each capability's settings list starts
 * with the shared CommonSettings, spread in, and then adds its own fields. Each capability also
 * points at one of four static dictionaries that document its result keys. The platform option
 * values must match the strings CatalogHelper.GetPlatformConfig switches on, because any other
 * value makes it throw. Nothing here sends requests; the class only declares metadata and
 * settings.
 */
using System.Text.Json;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.ECommerce;

/// <summary>
/// Product Catalog Connector — platform-agnostic product and order management.
/// Supports WooCommerce, Magento 2, PrestaShop, and OpenCart via unified capabilities.
/// </summary>
public sealed class ProductCatalogConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// The capability IDs below use the prefix "catalog.", not this ID, so the two are not derived
    /// from each other.
    /// </summary>
    public override string ConnectorId => "productCatalog";
    public override string DisplayName => "Product Catalog";
    public override string Icon => "📦";
    /// <summary>
    /// Every capability repeats this same color string instead of reading this property.
    /// </summary>
    public override string Color => "#dc2626";
    public override string Description =>
        "Create, update, and manage products and orders on WooCommerce, Magento, PrestaShop, and OpenCart. " +
        "Automate product catalog synchronization, pricing updates, and order monitoring across platforms.";
    /// <summary>
    /// This is a constant true, so no setting or platform choice turns cloud execution off.
    /// </summary>
    public override bool SupportsCloudExecution => true;

    /// <summary>
    /// These are shared settings, spread at the head of every capability's list. The apiSecret
    /// field is optional because, in GetPlatformConfig, only the woocommerce branch forwards it.
    /// PrestaShop gets an empty string as the secret, and Magento and OpenCart use apiKey alone, so
    /// a blank secret matters only for WooCommerce. Both credential fields are flagged IsSecret.
    /// The timeout default is the string "15000", which is 15 seconds when read as milliseconds.
    /// </summary>
    private static readonly List<SettingDefinition> CommonSettings =
    [
        new() { Name = "platform", Label = "E-Commerce Platform", Type = "select", Required = true,
                Options = [
                    new() { Value = "woocommerce", Label = "WooCommerce" },
                    new() { Value = "magento", Label = "Magento 2" },
                    new() { Value = "prestashop", Label = "PrestaShop" },
                    new() { Value = "opencart", Label = "OpenCart" }
                ] },
        new() { Name = "siteUrl", Label = "Store URL", Type = "text", Required = true,
                Placeholder = "https://your-store.com" },
        new() { Name = "apiKey", Label = "API Key / Consumer Key", Type = "password", Required = true,
                IsSecret = true, Placeholder = "WooCommerce consumer key, Magento token, PrestaShop key, or OpenCart API key" },
        new() { Name = "apiSecret", Label = "API Secret / Consumer Secret", Type = "password",
                IsSecret = true, Placeholder = "Required for WooCommerce (consumer secret). Leave empty for others." },
        new() { Name = "timeoutMs", Label = "Timeout (ms)", Type = "number", DefaultValue = "15000" },
    ];

    /// <summary>
    /// Because this is an expression-bodied property, each read builds a new list of contracts. The
    /// schema dictionaries referenced inside are static fields, set up when the type is
    /// initialized, so declaring them lower in the file is harmless. Create and update are
    /// SaaSMessagingOutput with SecurityLevel.High and are not marked side-effect free. Get
    /// product, list orders and list products are DirectIntegration, IsSideEffectFree and
    /// SecurityLevel.None.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        // ── Create Product ──
        new()
        {
            // Besides the common settings, create requires only name and regularPrice. Prices and
            // weight are text fields, so a value such as "29.99" is passed as typed rather than
            // parsed as a number. Status defaults to "draft". The update capability that follows
            // requires productId instead, and every other field is optional. Its status list
            // starts with an empty value labelled as keeping the current status.
            CapabilityId = "catalog.createProduct",
            DisplayName = "Create Product",
            Icon = "➕",
            Color = "#dc2626",
            Category = "integration",
            CapabilityType = CapabilityType.SaaSMessagingOutput,
            SecurityLevel = SecurityLevel.High,
            HasInput = true,
            HasOutput = true,
            Description = "Creates a new product on the selected e-commerce platform. " +
                          "Works with WooCommerce, Magento 2, PrestaShop, and OpenCart.",
            Settings =
            [
                .. CommonSettings,
                new() { Name = "name", Label = "Product Name", Type = "text", Required = true,
                        Placeholder = "Premium Widget" },
                new() { Name = "description", Label = "Product Description (HTML)", Type = "textarea",
                        Placeholder = "<p>High-quality widget</p>" },
                new() { Name = "shortDescription", Label = "Short Description", Type = "textarea",
                        Placeholder = "Brief summary for listings" },
                new() { Name = "sku", Label = "SKU", Type = "text", Placeholder = "WDG-001" },
                new() { Name = "regularPrice", Label = "Regular Price", Type = "text",
                        Required = true, Placeholder = "29.99" },
                new() { Name = "salePrice", Label = "Sale Price", Type = "text",
                        Placeholder = "24.99 (leave empty for no sale)" },
                new() { Name = "productStatus", Label = "Status", Type = "select", DefaultValue = "draft",
                        Options = [
                            new() { Value = "draft", Label = "Draft" },
                            new() { Value = "publish", Label = "Published / Active" }
                        ] },
                new() { Name = "categories", Label = "Category IDs (comma-separated)", Type = "text",
                        Placeholder = "Platform-specific category IDs" },
                new() { Name = "weight", Label = "Weight (kg)", Type = "text", Placeholder = "0.5" },
            ],
            OutputsSchema = ProductOutputs,
        },

        // ── Update Product ──
        new()
        {
            CapabilityId = "catalog.updateProduct",
            DisplayName = "Update Product",
            Icon = "✏️",
            Color = "#dc2626",
            Category = "integration",
            CapabilityType = CapabilityType.SaaSMessagingOutput,
            SecurityLevel = SecurityLevel.High,
            HasInput = true,
            HasOutput = true,
            Description = "Updates an existing product — name, price, description, or status.",
            Settings =
            [
                .. CommonSettings,
                new() { Name = "productId", Label = "Product ID", Type = "text", Required = true,
                        Placeholder = "Product ID from pipeline or Create Product" },
                new() { Name = "name", Label = "New Name", Type = "text",
                        Placeholder = "Leave empty to keep current" },
                new() { Name = "regularPrice", Label = "New Price", Type = "text",
                        Placeholder = "Leave empty to keep current" },
                new() { Name = "description", Label = "New Description", Type = "textarea",
                        Placeholder = "Leave empty to keep current" },
                new() { Name = "productStatus", Label = "New Status", Type = "select",
                        Options = [
                            new() { Value = "", Label = "— Keep Current —" },
                            new() { Value = "draft", Label = "Draft" },
                            new() { Value = "publish", Label = "Published / Active" }
                        ] },
            ],
            OutputsSchema = ProductOutputs,
        },

        // ── Get Product ──
        new()
        {
            CapabilityId = "catalog.getProduct",
            DisplayName = "Get Product Details",
            Icon = "🔍",
            Color = "#dc2626",
            Category = "integration",
            CapabilityType = CapabilityType.DirectIntegration,
            SecurityLevel = SecurityLevel.None,
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = true,
            Description = "Gets full product details by ID or SKU from any supported platform.",
            Settings =
            [
                .. CommonSettings,
                new() { Name = "productId", Label = "Product ID", Type = "text",
                        Placeholder = "Product ID (or use SKU below)" },
                new() { Name = "sku", Label = "SKU (alternative lookup)", Type = "text",
                        Placeholder = "Search by SKU if Product ID is empty" },
            ],
            OutputsSchema = GetProductOutputs,
        },

        // ── List Orders ──
        new()
        {
            CapabilityId = "catalog.listOrders",
            DisplayName = "List Orders",
            Icon = "🛒",
            Color = "#dc2626",
            Category = "integration",
            CapabilityType = CapabilityType.DirectIntegration,
            SecurityLevel = SecurityLevel.None,
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = true,
            Description = "Lists recent orders from the selected platform with optional status filtering.",
            Settings =
            [
                .. CommonSettings,
                new() { Name = "orderStatus", Label = "Filter by Status", Type = "select", DefaultValue = "",
                        Options = [
                            new() { Value = "", Label = "— All —" },
                            new() { Value = "pending", Label = "Pending" },
                            new() { Value = "processing", Label = "Processing" },
                            new() { Value = "completed", Label = "Completed" },
                            new() { Value = "cancelled", Label = "Cancelled" },
                            new() { Value = "refunded", Label = "Refunded" }
                        ] },
                new() { Name = "perPage", Label = "Max Results", Type = "number", DefaultValue = "25" },
            ],
            OutputsSchema = OrderOutputs,
        },

        // ── List Products ──
        new()
        {
            CapabilityId = "catalog.listProducts",
            DisplayName = "List Products",
            Icon = "📋",
            Color = "#dc2626",
            Category = "integration",
            CapabilityType = CapabilityType.DirectIntegration,
            SecurityLevel = SecurityLevel.None,
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = true,
            Description = "Lists or searches products from the selected platform. Useful for catalog audits, price comparisons, and inventory reports.",
            Settings =
            [
                .. CommonSettings,
                new() { Name = "search", Label = "Search Text", Type = "text",
                        Placeholder = "Filter by product name or SKU" },
                new() { Name = "perPage", Label = "Max Results", Type = "number", DefaultValue = "25" },
            ],
            OutputsSchema = ListProductsOutputs,
        },
    ];

    // ── Output Schemas ──
    private static readonly Dictionary<string, object> ProductOutputs = new()
    {
        ["productId"]   = "string — product ID",
        ["name"]        = "string — product name",
        ["sku"]         = "string — SKU",
        ["price"]       = "string — regular price",
        ["status"]      = "string — product status",
        ["platform"]    = "string — platform name",
        ["ok"]          = "boolean — true if operation succeeded"
    };

    /// <summary>
    /// This is a superset of ProductOutputs that adds description and a numeric stock. Here "ok" is
    /// described as meaning the product was found. The get-product capability marks neither
    /// productId nor sku as required, and its settings say SKU is used when the ID is empty.
    /// </summary>
    private static readonly Dictionary<string, object> GetProductOutputs = new()
    {
        ["productId"]   = "string — product ID",
        ["name"]        = "string — product name",
        ["sku"]         = "string — SKU",
        ["price"]       = "string — regular price",
        ["description"] = "string — product description",
        ["status"]      = "string — product status",
        ["stock"]       = "number — stock quantity",
        ["platform"]    = "string — platform name",
        ["ok"]          = "boolean — true if product found"
    };

    /// <summary>
    /// Each entry in "orders" is described with six fields, and "orderCount" gives how many were
    /// returned. The list-orders settings cap results with perPage, default "25", and an empty
    /// orderStatus means all statuses.
    /// </summary>
    private static readonly Dictionary<string, object> OrderOutputs = new()
    {
        ["orders"]      = "array — list of orders {orderId, status, total, currency, customerEmail, createdAt}",
        ["orderCount"]  = "number — orders returned",
        ["platform"]    = "string — platform name",
        ["ok"]          = "boolean — true if listing succeeded"
    };

    /// <summary>
    /// Product entries here carry stock but no description, unlike GetProductOutputs. The
    /// list-products settings add a free-text search and the same perPage default of "25".
    /// </summary>
    private static readonly Dictionary<string, object> ListProductsOutputs = new()
    {
        ["products"]     = "array — list of products {productId, name, sku, price, status, stock}",
        ["productCount"] = "number — products returned",
        ["platform"]     = "string — platform name",
        ["ok"]           = "boolean — true if listing succeeded"
    };
}
