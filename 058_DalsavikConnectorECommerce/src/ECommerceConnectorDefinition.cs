/*
 * Declares the e-commerce connector's manifest: its identity, how it looks in the editor, and
 * eight capability contracts, two for each of four store platforms, one that writes stock and one
 * that reads it. Each contract lists the settings the editor collects, with credentials marked
 * IsSecret, and an OutputsSchema whose values are readable type notes rather than machine types.
 * Executors are paired with these contracts by matching ConnectorId and CapabilityId strings, and
 * they read settings by the Name values declared here. MagentoUpdateStockExecutor, for example,
 * reads baseUrl, adminToken, sku, quantity, delta and timeoutMs, and its success output uses the
 * same keys as the magento.updateStock OutputsSchema.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.ECommerce;

/// <summary>
/// Manifest definition for the E-Commerce connector.
/// Stock management capabilities across WooCommerce, Magento, OpenCart, PrestaShop.
/// </summary>
public sealed class ECommerceConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// MagentoUpdateStockExecutor returns this same "ecommerce" string as its ConnectorId, and
    /// every CapabilityId below starts with a platform prefix rather than this value. If this ID is
    /// renamed, each executor's ConnectorId has to be renamed with it, or the capabilities and
    /// their executors no longer share a connector.
    /// </summary>
    public override string ConnectorId   => "ecommerce";
    /// <summary>
    /// This is the connector-level name. Each capability's DisplayName below instead starts with
    /// its platform name and an em dash, such as "Magento — Update Stock", so the platform can be
    /// told apart when several contracts appear together.
    /// </summary>
    public override string DisplayName   => "E-Commerce";
    /// <summary>
    /// The connector has its own icon. The capabilities reuse two icons: all four update contracts
    /// share one and all four read contracts share the other, so the action type can be seen at a
    /// glance whatever the platform.
    /// </summary>
    public override string Icon          => "🛒";
    /// <summary>
    /// The two WooCommerce contracts use this same color value, while the Magento, OpenCart and
    /// PrestaShop pairs each carry a color of their own. If this value changes and the WooCommerce
    /// contracts should keep matching the connector, change theirs too.
    /// </summary>
    public override string Color         => "#7C3AED";
    /// <summary>
    /// The text names the same four platforms that the Capabilities list covers. Each platform has
    /// exactly one updateStock and one getStockLevel contract, so this description needs editing
    /// whenever a platform is added or dropped.
    /// </summary>
    public override string Description   => "Manage product stock on WooCommerce, Magento, OpenCart, and PrestaShop.";
    /// <summary>
    /// Every contract below is a DeviceAction in the "integration" category with
    /// SecurityLevel.Medium. Their executors reach the store over HTTP at the URL the user enters,
    /// so the cloud flag is declared for the connector as a whole rather than per capability.
    /// </summary>
    public override bool   SupportsCloudExecution => true;

    /// <summary>
    /// Because the property is expression-bodied, each read builds a new array and new contract
    /// objects, so callers cannot share or change one instance. Only connection fields (store URL
    /// and credentials) are marked Required. Product ID, SKU and quantity are optional here because
    /// they can come from the upstream pipeline, so executors must check them at run time, as the
    /// Magento executor does for sku and quantity. Update contracts output quantitySet, statusCode,
    /// response and success. Read contracts return a different shape per platform: stockQuantity,
    /// stockInfo, product or stockAvailables.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities => new[]
    {
        // ── WooCommerce ────────────────────────────────────────────────────────────
        new CapabilityContract
        {
            // The ID follows the "platform.action" form, and an executor's CapabilityId must equal
            // it exactly. WooCommerce names its URL setting siteUrl and authenticates with a
            // consumerKey/consumerSecret pair, while the other three platforms use baseUrl with a
            // single token or key. The delta toggle defaults to the string "false", and the
            // Magento executor enables delta only on the exact string "true", so the default means
            // an absolute write. The timeoutMs default of "15000" equals the 15_000 the Magento
            // executor falls back to when the setting does not parse.
            CapabilityId    = "woocommerce.updateStock",
            DisplayName     = "WooCommerce — Update Stock",
            Icon            = "📦",
            Color           = "#7C3AED",
            Category        = "integration",
            CapabilityType  = CapabilityType.DeviceAction,
            SecurityLevel   = SecurityLevel.Medium,
            HasInput        = true,
            HasOutput       = true,
            Description     = "Sets or adjusts the stock_quantity for a WooCommerce product via REST API v3.",
            Settings        = new SettingDefinition[]
            {
                new() { Name = "siteUrl",         Label = "Store URL",                  Type = "text", Required = true, Placeholder = "https://your-store.com" },
                new() { Name = "consumerKey",     Label = "Consumer Key",               Type = "text", Required = true, Placeholder = "ck_xxxxxxxxxxxx", IsSecret = true },
                new() { Name = "consumerSecret",  Label = "Consumer Secret",            Type = "text", Required = true, Placeholder = "cs_xxxxxxxxxxxx", IsSecret = true },
                new() { Name = "productId",       Label = "Product ID (or leave blank for SKU lookup)", Type = "text", Placeholder = "resolves from pipeline if empty" },
                new() { Name = "sku",             Label = "SKU (used if Product ID is empty)", Type = "text" },
                new() { Name = "quantity",        Label = "Quantity", Type = "number", Placeholder = "resolves from pipeline if empty" },
                new() { Name = "delta",           Label = "Delta mode (add/subtract)",  Type = "toggle", DefaultValue = "false" },
                new() { Name = "timeoutMs",       Label = "Timeout (ms)",               Type = "number", DefaultValue = "15000" }
            },
            OutputsSchema = new Dictionary<string, object>
            {
                ["platform"]    = "string — 'woocommerce'",
                ["productId"]   = "string — resolved numeric product ID",
                ["sku"]         = "string — product SKU",
                ["quantitySet"] = "number — final stock quantity written",
                ["statusCode"]  = "number — HTTP response code",
                ["response"]    = "object — raw WooCommerce API response",
                ["success"]     = "boolean — true when update succeeded"
            }
        },

        new CapabilityContract
        {
            CapabilityId    = "woocommerce.getStockLevel",
            DisplayName     = "WooCommerce — Get Stock Level",
            Icon            = "📊",
            Color           = "#7C3AED",
            Category        = "integration",
            CapabilityType  = CapabilityType.DeviceAction,
            SecurityLevel   = SecurityLevel.Medium,
            HasInput        = true,
            HasOutput       = true,
            Description     = "Reads current stock_quantity for a WooCommerce product.",
            Settings        = new SettingDefinition[]
            {
                new() { Name = "siteUrl",        Label = "Store URL",         Type = "text", Required = true },
                new() { Name = "consumerKey",    Label = "Consumer Key",      Type = "text", Required = true, IsSecret = true },
                new() { Name = "consumerSecret", Label = "Consumer Secret",   Type = "text", Required = true, IsSecret = true },
                new() { Name = "productId",      Label = "Product ID",        Type = "text" },
                new() { Name = "sku",            Label = "SKU",               Type = "text" },
                new() { Name = "timeoutMs",      Label = "Timeout (ms)",      Type = "number", DefaultValue = "15000" }
            },
            OutputsSchema = new Dictionary<string, object>
            {
                ["platform"]        = "string — 'woocommerce'",
                ["productId"]       = "string",
                ["sku"]             = "string",
                ["stockQuantity"]   = "string — current stock quantity",
                ["manageStock"]     = "boolean",
                ["stockStatus"]     = "string — 'instock' | 'outofstock' | 'onbackorder'"
            }
        },

        // ── Magento ────────────────────────────────────────────────────────────────
        new CapabilityContract
        {
            CapabilityId    = "magento.updateStock",
            DisplayName     = "Magento — Update Stock",
            Icon            = "📦",
            Color           = "#EF4444",
            Category        = "integration",
            CapabilityType  = CapabilityType.DeviceAction,
            SecurityLevel   = SecurityLevel.Medium,
            HasInput        = true,
            HasOutput       = true,
            Description     = "Sets or adjusts stock quantity for a Magento 2 product via REST API /stockItems.",
            Settings        = new SettingDefinition[]
            {
                new() { Name = "baseUrl",      Label = "Magento Base URL",   Type = "text", Required = true, Placeholder = "https://your-magento.com" },
                new() { Name = "adminToken",   Label = "Admin Token",        Type = "text", Required = true, IsSecret = true, Placeholder = "Bearer token from admin panel" },
                new() { Name = "sku",          Label = "SKU",                Type = "text", Placeholder = "resolves from pipeline if empty" },
                new() { Name = "quantity",     Label = "Quantity",           Type = "number", Placeholder = "resolves from pipeline if empty" },
                new() { Name = "delta",        Label = "Delta mode (add/subtract)", Type = "toggle", DefaultValue = "false" },
                new() { Name = "timeoutMs",    Label = "Timeout (ms)",       Type = "number", DefaultValue = "15000" }
            },
            OutputsSchema = new Dictionary<string, object>
            {
                ["platform"]    = "string — 'magento'",
                ["sku"]         = "string",
                ["quantitySet"] = "number — final stock quantity written",
                ["statusCode"]  = "number",
                ["response"]    = "object — raw Magento API response",
                ["success"]     = "boolean"
            }
        },

        new CapabilityContract
        {
            CapabilityId    = "magento.getStockLevel",
            DisplayName     = "Magento — Get Stock Level",
            Icon            = "📊",
            Color           = "#EF4444",
            Category        = "integration",
            CapabilityType  = CapabilityType.DeviceAction,
            SecurityLevel   = SecurityLevel.Medium,
            HasInput        = true,
            HasOutput       = true,
            Description     = "Reads stock quantity for a Magento 2 product by SKU.",
            Settings        = new SettingDefinition[]
            {
                new() { Name = "baseUrl",    Label = "Magento Base URL",  Type = "text", Required = true },
                new() { Name = "adminToken", Label = "Admin Token",       Type = "text", Required = true, IsSecret = true },
                new() { Name = "sku",        Label = "SKU",               Type = "text" },
                new() { Name = "timeoutMs",  Label = "Timeout (ms)",      Type = "number", DefaultValue = "15000" }
            },
            OutputsSchema = new Dictionary<string, object>
            {
                ["platform"]  = "string — 'magento'",
                ["sku"]       = "string",
                ["stockInfo"] = "object — full /stockItems response (qty, is_in_stock, …)"
            }
        },

        // ── OpenCart ───────────────────────────────────────────────────────────────
        new CapabilityContract
        {
            CapabilityId    = "opencart.updateStock",
            DisplayName     = "OpenCart — Update Stock",
            Icon            = "📦",
            Color           = "#F59E0B",
            Category        = "integration",
            CapabilityType  = CapabilityType.DeviceAction,
            SecurityLevel   = SecurityLevel.Medium,
            HasInput        = true,
            HasOutput       = true,
            Description     = "Updates product stock quantity on an OpenCart store via REST Admin API.",
            Settings        = new SettingDefinition[]
            {
                new() { Name = "baseUrl",   Label = "Store URL",           Type = "text", Required = true, Placeholder = "https://your-opencart.com" },
                new() { Name = "apiKey",    Label = "REST Admin API Key",  Type = "text", Required = true, IsSecret = true },
                new() { Name = "productId", Label = "Product ID",          Type = "text", Placeholder = "resolves from pipeline if empty" },
                new() { Name = "quantity",  Label = "Quantity",            Type = "number", Placeholder = "resolves from pipeline if empty" },
                new() { Name = "delta",     Label = "Delta mode (add/subtract)", Type = "toggle", DefaultValue = "false" },
                new() { Name = "timeoutMs", Label = "Timeout (ms)",        Type = "number", DefaultValue = "15000" }
            },
            OutputsSchema = new Dictionary<string, object>
            {
                ["platform"]    = "string — 'opencart'",
                ["productId"]   = "string",
                ["quantitySet"] = "number",
                ["statusCode"]  = "number",
                ["response"]    = "object",
                ["success"]     = "boolean"
            }
        },

        new CapabilityContract
        {
            CapabilityId    = "opencart.getStockLevel",
            DisplayName     = "OpenCart — Get Stock Level",
            Icon            = "📊",
            Color           = "#F59E0B",
            Category        = "integration",
            CapabilityType  = CapabilityType.DeviceAction,
            SecurityLevel   = SecurityLevel.Medium,
            HasInput        = true,
            HasOutput       = true,
            Description     = "Reads product stock quantity from an OpenCart store.",
            Settings        = new SettingDefinition[]
            {
                new() { Name = "baseUrl",   Label = "Store URL",       Type = "text", Required = true },
                new() { Name = "apiKey",    Label = "API Key",         Type = "text", Required = true, IsSecret = true },
                new() { Name = "productId", Label = "Product ID",      Type = "text" },
                new() { Name = "timeoutMs", Label = "Timeout (ms)",    Type = "number", DefaultValue = "15000" }
            },
            OutputsSchema = new Dictionary<string, object>
            {
                ["platform"]  = "string — 'opencart'",
                ["productId"] = "string",
                ["product"]   = "object — full product response including quantity"
            }
        },

        // ── PrestaShop ─────────────────────────────────────────────────────────────
        new CapabilityContract
        {
            CapabilityId    = "prestashop.updateStock",
            DisplayName     = "PrestaShop — Update Stock",
            Icon            = "📦",
            Color           = "#3B82F6",
            Category        = "integration",
            CapabilityType  = CapabilityType.DeviceAction,
            SecurityLevel   = SecurityLevel.Medium,
            HasInput        = true,
            HasOutput       = true,
            Description     = "Updates stock_available quantity for a PrestaShop product via the Webservices API.",
            Settings        = new SettingDefinition[]
            {
                new() { Name = "baseUrl",   Label = "Store URL",              Type = "text", Required = true, Placeholder = "https://your-prestashop.com" },
                new() { Name = "apiKey",    Label = "Webservice API Key",     Type = "text", Required = true, IsSecret = true },
                new() { Name = "productId", Label = "Product ID",             Type = "text", Placeholder = "resolves from pipeline if empty" },
                new() { Name = "quantity",  Label = "Quantity",               Type = "number", Placeholder = "resolves from pipeline if empty" },
                new() { Name = "delta",     Label = "Delta mode (add/subtract)", Type = "toggle", DefaultValue = "false" },
                new() { Name = "timeoutMs", Label = "Timeout (ms)",           Type = "number", DefaultValue = "15000" }
            },
            OutputsSchema = new Dictionary<string, object>
            {
                ["platform"]    = "string — 'prestashop'",
                ["productId"]   = "string",
                ["stockId"]     = "string — stock_available resource ID",
                ["quantitySet"] = "number",
                ["statusCode"]  = "number",
                ["response"]    = "object",
                ["success"]     = "boolean"
            }
        },

        new CapabilityContract
        {
            CapabilityId    = "prestashop.getStockLevel",
            DisplayName     = "PrestaShop — Get Stock Level",
            Icon            = "📊",
            Color           = "#3B82F6",
            Category        = "integration",
            CapabilityType  = CapabilityType.DeviceAction,
            SecurityLevel   = SecurityLevel.Medium,
            HasInput        = true,
            HasOutput       = true,
            Description     = "Reads stock_available quantity for a PrestaShop product.",
            Settings        = new SettingDefinition[]
            {
                new() { Name = "baseUrl",   Label = "Store URL",     Type = "text", Required = true },
                new() { Name = "apiKey",    Label = "API Key",       Type = "text", Required = true, IsSecret = true },
                new() { Name = "productId", Label = "Product ID",    Type = "text" },
                new() { Name = "timeoutMs", Label = "Timeout (ms)",  Type = "number", DefaultValue = "15000" }
            },
            OutputsSchema = new Dictionary<string, object>
            {
                ["platform"]        = "string — 'prestashop'",
                ["productId"]       = "string",
                ["stockAvailables"] = "array — stock_available objects (id, quantity, id_product, …)"
            }
        }
    };
}
