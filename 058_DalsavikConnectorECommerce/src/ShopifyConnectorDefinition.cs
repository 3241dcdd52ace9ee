/*
 * Declares the Shopify connector's catalogue of five capability contracts: create product, update
 * product, get product, list orders and update inventory. Each contract lists the settings a node
 * exposes and an output schema describing the fields its result carries. The shared connection
 * settings live in one static list that is spread at the head of every contract's Settings, so all
 * five ask for shop domain, token, API version and timeout the same way. Output schemas are static
 * dictionaries that map a field name to a "type — description" string, and the create and update
 * contracts share one of them.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.ECommerce;

/// <summary>Shopify REST Admin API (2024-01) — product, order, and inventory endpoints.</summary>
public sealed class ShopifyConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// Spread with ".." into all five capabilities' Settings, so any edit here changes every
    /// contract at once. The apiVersion and timeoutMs defaults are the same values the create
    /// executor falls back to when those settings are missing. shopDomain and accessToken are the
    /// only required entries, and the token is flagged IsSecret and shown as a password field.
    /// </summary>
    private static readonly List<SettingDefinition> AuthSettings =
    [
        new() { Name = "shopDomain", Label = "Shop Domain", Type = "text", Required = true, Placeholder = "your-store.myshopify.com" },
        new() { Name = "accessToken", Label = "Admin API Access Token", Type = "password", Required = true, IsSecret = true, Placeholder = "shpat_xxxxxxxxxxxxxxxxxxxxx" },
        new() { Name = "apiVersion", Label = "API Version", Type = "text", DefaultValue = "2024-01" },
        new() { Name = "timeoutMs", Label = "Timeout (ms)", Type = "number", DefaultValue = "15000" },
    ];

    /// <summary>
    /// Values are human-readable descriptions, not data. Create and update both point at this same
    /// dictionary instance. The create executor's result object uses these seven keys, and in
    /// replay mode it also adds a "simulated" flag.
    /// </summary>
    private static readonly Dictionary<string, object?> ProductOutputs = new()
    {
        ["productId"] = "number — Shopify product ID",
        ["title"] = "string — product title",
        ["handle"] = "string — URL handle (slug)",
        ["status"] = "string — active/draft/archived",
        ["vendor"] = "string — product vendor",
        ["productUrl"] = "string — admin URL to the product",
        ["ok"] = "boolean — true if operation succeeded",
    };

    /// <summary>
    /// Read schema for get product. Compared with ProductOutputs it drops productUrl and adds the
    /// first variant's price, the total inventory and a variants array whose items have the listed
    /// five fields.
    /// </summary>
    private static readonly Dictionary<string, object?> GetProductOutputs = new()
    {
        ["productId"] = "number — Shopify product ID",
        ["title"] = "string — product title",
        ["handle"] = "string — URL handle",
        ["status"] = "string — active/draft/archived",
        ["vendor"] = "string — product vendor",
        ["price"] = "string — price of the first variant",
        ["inventory"] = "number — total inventory across locations",
        ["variants"] = "array — list of variants {variantId, title, price, sku, inventoryQuantity}",
        ["ok"] = "boolean — true if product was found",
    };

    /// <summary>
    /// orderCount describes the size of the orders array. The list orders contract's "limit"
    /// setting (default 50) is the requested maximum.
    /// </summary>
    private static readonly Dictionary<string, object?> OrderOutputs = new()
    {
        ["orders"] = "array — list of orders {orderId, name, email, totalPrice, currency, status, createdAt}",
        ["orderCount"] = "number — number of orders returned",
        ["ok"] = "boolean — true if listing succeeded",
    };

    /// <summary>
    /// Echoes the two ids that were targeted, together with the quantity that was set.
    /// </summary>
    private static readonly Dictionary<string, object?> InventoryOutputs = new()
    {
        ["inventoryItemId"] = "number — inventory item ID",
        ["locationId"] = "number — location ID",
        ["available"] = "number — new available quantity",
        ["ok"] = "boolean — true if update succeeded",
    };

    /// <summary>
    /// Must equal the ConnectorId of the executors; ShopifyCreateProductExecutor returns the same
    /// "shopify" string.
    /// </summary>
    public override string ConnectorId => "shopify";
    public override string DisplayName => "Shopify";
    public override string Icon => "🛍️";
    public override string Color => "#96bf48";
    public override string Description =>
        "Create and manage products, check orders, and update inventory on Shopify stores. Automate product catalog management, order monitoring, and stock synchronization. Uses the Shopify Admin REST API with access token authentication.";
    /// <summary>
    /// Declared true for the whole connector, so it is not set per capability.
    /// </summary>
    public override bool SupportsCloudExecution => true;

    /// <summary>
    /// Expression-bodied, so each read builds a new list and new contract objects. The AuthSettings
    /// entries and output dictionaries inside them are the same static instances every time. Get
    /// product and list orders are marked Safe and IsSideEffectFree, while the three capabilities
    /// that write to the store are Normal. In update product, empty text fields and the "" status
    /// option mean keep the current value. In list orders, "" for financial status means no filter.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        // 1. Create Product
        new CapabilityContract
        {
            // Uses the "connector.action" id form; ShopifyCreateProductExecutor declares this same
            // id. The "draft" default for productStatus matches that executor's fallback. The
            // executor sends price and sku only inside one variant, and only when at least one of
            // them is set.
            CapabilityId = "shopify.createProduct",
            DisplayName = "Shopify — Create Product",
            Icon = "🛍️", Color = "#96bf48",
            Category = "integration",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.Normal,
            HasInput = true, HasOutput = true,
            Description = "Creates a new product on a Shopify store. Set title, description, price, vendor, product type, and initial status (draft/active).",
            Settings = [
                ..AuthSettings,
                new() { Name = "title", Label = "Product Title", Type = "text", Required = true, Placeholder = "Premium Widget" },
                new() { Name = "bodyHtml", Label = "Product Description (HTML)", Type = "textarea", Placeholder = "<p>High-quality widget with premium features.</p>" },
                new() { Name = "vendor", Label = "Vendor", Type = "text", Placeholder = "Your Company" },
                new() { Name = "productType", Label = "Product Type", Type = "text", Placeholder = "Widgets" },
                new() { Name = "price", Label = "Price", Type = "text", Placeholder = "29.99" },
                new() { Name = "sku", Label = "SKU", Type = "text", Placeholder = "WDG-001" },
                new() { Name = "productStatus", Label = "Status", Type = "select", DefaultValue = "draft",
                    Options = [
                        new SettingOption { Value = "draft", Label = "Draft" },
                        new SettingOption { Value = "active", Label = "Active" },
                        new SettingOption { Value = "archived", Label = "Archived" },
                    ]
                },
                new() { Name = "tags", Label = "Tags (comma-separated)", Type = "text", Placeholder = "premium, widget, new" },
            ],
            OutputsSchema = ProductOutputs,
        },

        // 2. Update Product
        new CapabilityContract
        {
            CapabilityId = "shopify.updateProduct",
            DisplayName = "Shopify — Update Product",
            Icon = "✏️", Color = "#96bf48",
            Category = "integration",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.Normal,
            HasInput = true, HasOutput = true,
            Description = "Updates an existing Shopify product — title, description, price, status, or tags.",
            Settings = [
                ..AuthSettings,
                new() { Name = "productId", Label = "Product ID", Type = "text", Required = true, Placeholder = "Product ID from Create Product or pipeline" },
                new() { Name = "title", Label = "New Title", Type = "text", Placeholder = "Leave empty to keep current" },
                new() { Name = "bodyHtml", Label = "New Description (HTML)", Type = "textarea", Placeholder = "Leave empty to keep current" },
                new() { Name = "productStatus", Label = "New Status", Type = "select",
                    Options = [
                        new SettingOption { Value = "", Label = "— Keep Current —" },
                        new SettingOption { Value = "draft", Label = "Draft" },
                        new SettingOption { Value = "active", Label = "Active" },
                        new SettingOption { Value = "archived", Label = "Archived" },
                    ]
                },
                new() { Name = "tags", Label = "New Tags", Type = "text", Placeholder = "Leave empty to keep current" },
            ],
            OutputsSchema = ProductOutputs,
        },

        // 3. Get Product
        new CapabilityContract
        {
            CapabilityId = "shopify.getProduct",
            DisplayName = "Shopify — Get Product",
            Icon = "🔍", Color = "#96bf48",
            Category = "integration",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.Safe,
            HasInput = true, HasOutput = true,
            IsSideEffectFree = true,
            Description = "Retrieves full product details from Shopify including variants, prices, and inventory.",
            Settings = [
                ..AuthSettings,
                new() { Name = "productId", Label = "Product ID", Type = "text", Required = true, Placeholder = "Shopify product ID" },
            ],
            OutputsSchema = GetProductOutputs,
        },

        // 4. List Orders
        new CapabilityContract
        {
            CapabilityId = "shopify.listOrders",
            DisplayName = "Shopify — List Orders",
            Icon = "📦", Color = "#96bf48",
            Category = "integration",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.Safe,
            HasInput = true, HasOutput = true,
            IsSideEffectFree = true,
            Description = "Lists orders from a Shopify store with optional filtering by status, date range, and financial status. Returns order summary with totals.",
            Settings = [
                ..AuthSettings,
                new() { Name = "orderStatus", Label = "Filter by Status", Type = "select", DefaultValue = "any",
                    Options = [
                        new SettingOption { Value = "any", Label = "All Orders" },
                        new SettingOption { Value = "open", Label = "Open" },
                        new SettingOption { Value = "closed", Label = "Closed" },
                        new SettingOption { Value = "cancelled", Label = "Cancelled" },
                    ]
                },
                new() { Name = "financialStatus", Label = "Financial Status", Type = "select", DefaultValue = "",
                    Options = [
                        new SettingOption { Value = "", Label = "— Any —" },
                        new SettingOption { Value = "paid", Label = "Paid" },
                        new SettingOption { Value = "pending", Label = "Pending" },
                        new SettingOption { Value = "refunded", Label = "Refunded" },
                        new SettingOption { Value = "partially_paid", Label = "Partially Paid" },
                        new SettingOption { Value = "partially_refunded", Label = "Partially Refunded" },
                    ]
                },
                new() { Name = "limit", Label = "Max Results", Type = "number", DefaultValue = "50" },
                new() { Name = "createdAtMin", Label = "Created After (ISO 8601)", Type = "text", Placeholder = "2024-01-01T00:00:00Z" },
            ],
            OutputsSchema = OrderOutputs,
        },

        // 5. Update Inventory
        new CapabilityContract
        {
            CapabilityId = "shopify.updateInventory",
            DisplayName = "Shopify — Update Inventory",
            Icon = "📊", Color = "#96bf48",
            Category = "integration",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.Normal,
            HasInput = true, HasOutput = true,
            Description = "Sets or adjusts the inventory level for a product variant at a location. Uses Shopify's inventory_levels endpoint.",
            Settings = [
                ..AuthSettings,
                new() { Name = "inventoryItemId", Label = "Inventory Item ID", Type = "text", Required = true, Placeholder = "From product variants or pipeline" },
                new() { Name = "locationId", Label = "Location ID", Type = "text", Required = true, Placeholder = "Shopify location ID" },
                new() { Name = "available", Label = "Available Quantity", Type = "number", Required = true, Placeholder = "100" },
            ],
            OutputsSchema = InventoryOutputs,
        },
    ];
}
