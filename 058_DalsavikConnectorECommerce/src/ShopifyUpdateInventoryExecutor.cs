/*
 * Sets the available stock of one inventory item at one location. The item ID and the quantity can
 * come from the upstream input when their settings are blank, while the location ID comes only
 * from settings. A dry run echoes the values, turning a non-numeric quantity into 0. The live path
 * checks that all three values parse as numbers, POSTs them to the inventory_levels/set endpoint,
 * and echoes the returned inventory_level, or the request values when that object is absent.
 */
using System.Net.Http;
using System.Text.Json;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
namespace Dalsavik.Connector.ECommerce;
public sealed class ShopifyUpdateInventoryExecutor : CapabilityExecutor
{
    public override string ConnectorId => "shopify";
    public override string CapabilityId => "shopify.updateInventory";
    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance? device, Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        IReadOnlyDictionary<string, object?> s = node.Settings;
        string d = s.GetValueOrDefault("shopDomain")?.ToString() ?? "", t = s.GetValueOrDefault("accessToken")?.ToString() ?? "", v = s.GetValueOrDefault("apiVersion")?.ToString() ?? "2024-01";
        int timeout = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out int tv) ? tv : 15000;
        string invId = s.GetValueOrDefault("inventoryItemId")?.ToString() ?? "";
        string locId = s.GetValueOrDefault("locationId")?.ToString() ?? "";
        string avail = s.GetValueOrDefault("available")?.ToString() ?? "";
        object? input = ResolveInput(node, ctx);
        // ToString gives the raw text of a JSON number, so 42 becomes "42" and parses below; a
        // JSON string yields its contents.
        if (input is JsonElement je && je.ValueKind == JsonValueKind.Object) { if (string.IsNullOrEmpty(invId) && je.TryGetProperty("inventoryItemId", out var ia)) invId = ia.ToString(); if (string.IsNullOrEmpty(avail) && je.TryGetProperty("available", out var av)) avail = av.ToString(); }

        if (ctx.ExecutionMode == ExecutionMode.DryRun) return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { inventoryItemId = invId, locationId = locId, available = int.TryParse(avail, out int av2) ? av2 : 0, dryRun = true, success = true });
        if (string.IsNullOrWhiteSpace(d) || string.IsNullOrWhiteSpace(t)) return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Shopify: shopDomain and accessToken are required.");
        if (string.IsNullOrWhiteSpace(invId) || string.IsNullOrWhiteSpace(locId)) return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Inventory item ID and location ID are required.");
        // The quantity is checked before the location and item IDs, so only the first bad value is
        // reported; a negative value such as "-5" parses and is sent.
        if (!int.TryParse(avail, out int qty)) return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, $"Invalid available quantity: '{avail}'");
        if (!long.TryParse(locId, out long lid)) return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, $"Invalid location ID: '{locId}'");
        if (!long.TryParse(invId, out long iid)) return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, $"Invalid inventory item ID: '{invId}'");

        // The IDs and the quantity are sent as JSON numbers, which is why they are parsed first.
        var payload = new { location_id = lid, inventory_item_id = iid, available = qty };
        string url = ShopifyHelper.BaseUrl(d, v) + "/inventory_levels/set.json";
        var (ok, _, resp, err) = await ECommerceHttpHelper.SendAsync("POST", url, payload, c => ShopifyHelper.Auth(c, t), timeout, ct);
        if (!ok) return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, err!);
        if (resp is JsonElement je2 && je2.ValueKind == JsonValueKind.Object && je2.TryGetProperty("inventory_level", out var il))
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new {
                inventoryItemId = il.TryGetProperty("inventory_item_id", out var iii) ? iii.GetInt64() : 0,
                locationId = il.TryGetProperty("location_id", out var lii) ? lii.GetInt64() : 0,
                available = il.TryGetProperty("available", out var ai) ? ai.GetInt64() : 0,
                success = true
            });
        // Used when the response lacks "inventory_level"; unlike the branch above, the IDs are
        // returned as the original strings, not numbers.
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { inventoryItemId = invId, locationId = locId, available = qty, success = true });
    }
}
