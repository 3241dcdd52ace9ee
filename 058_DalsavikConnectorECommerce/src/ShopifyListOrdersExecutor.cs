/*
 * Lists Shopify orders filtered by status, financial status, limit and a minimum creation time,
 * and returns them as a flat list with a count. Status defaults to "any" and limit to "50", while
 * the other filters are sent only when set. The upstream input can override the status and the
 * minimum creation time under the rules below. A dry run returns two sample orders stamped
 * relative to the current time; otherwise one GET is made and each order is reduced to a few
 * fields.
 */
using System.Net.Http;
using System.Text.Json;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
namespace Dalsavik.Connector.ECommerce;
public sealed class ShopifyListOrdersExecutor : CapabilityExecutor
{
    public override string ConnectorId => "shopify";
    public override string CapabilityId => "shopify.listOrders";
    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance? device, Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        IReadOnlyDictionary<string, object?> s = node.Settings;
        string d = s.GetValueOrDefault("shopDomain")?.ToString() ?? "", t = s.GetValueOrDefault("accessToken")?.ToString() ?? "", v = s.GetValueOrDefault("apiVersion")?.ToString() ?? "2024-01";
        int timeout = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out int tv) ? tv : 15000;
        // "any" doubles as the not-set marker that lets the input override the status on the next
        // lines.
        string os = s.GetValueOrDefault("orderStatus")?.ToString() ?? "any";
        string fs = s.GetValueOrDefault("financialStatus")?.ToString() ?? "";
        string lim = s.GetValueOrDefault("limit")?.ToString() ?? "50";
        string createdAtMin = s.GetValueOrDefault("createdAtMin")?.ToString() ?? "";
        object? input = ResolveInput(node, ctx);
        // The input's orderStatus applies only while the status is still "any", and its
        // createdAtMin only when the setting is empty; a JSON null leaves the current value in
        // place.
        if (input is JsonElement je && je.ValueKind == JsonValueKind.Object) { if (os == "any" && je.TryGetProperty("orderStatus", out var o)) os = o.GetString() ?? os; if (string.IsNullOrEmpty(createdAtMin) && je.TryGetProperty("createdAtMin", out var c)) createdAtMin = c.GetString() ?? createdAtMin; }

        // Timestamps use the round-trip "o" format and are taken at call time, one day ago and
        // now; this returns before the credential check.
        if (ctx.ExecutionMode == ExecutionMode.DryRun) return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { orders = new[] { new { id = 5001L, name = "#1001", email = "alice@example.com", totalPrice = "99.00", currency = "USD", financialStatus = "open", createdAt = DateTime.UtcNow.AddDays(-1).ToString("o") }, new { id = 5002L, name = "#1002", email = "bob@example.com", totalPrice = "45.50", currency = "USD", financialStatus = "open", createdAt = DateTime.UtcNow.ToString("o") } }, count = 2, dryRun = true, success = true });

        // Status and limit are always sent; the list is built before the credential check but is
        // discarded if that check fails.
        var qp = new List<string> { $"status={os}", $"limit={lim}" };
        if (string.IsNullOrWhiteSpace(d) || string.IsNullOrWhiteSpace(t)) return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Shopify: shopDomain and accessToken are required.");
        if (!string.IsNullOrEmpty(fs)) qp.Add($"financial_status={fs}");
        // Escaped because an ISO timestamp holds ':' and may hold '+', which a query string would
        // read as a space.
        if (!string.IsNullOrEmpty(createdAtMin)) qp.Add($"created_at_min={Uri.EscapeDataString(createdAtMin)}");

        // With the defaults and no other filters the query string is "status=any&limit=50".
        string url = ShopifyHelper.BaseUrl(d, v) + "/orders.json?" + string.Join("&", qp);
        var (ok, _, resp, err) = await ECommerceHttpHelper.SendAsync("GET", url, null, c => ShopifyHelper.Auth(c, t), timeout, ct);
        if (!ok) return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, err!);
        var orders = new List<object>();
        // A response without an "orders" array still succeeds, with an empty list and count 0.
        if (resp is JsonElement je2 && je2.ValueKind == JsonValueKind.Object && je2.TryGetProperty("orders", out var oa) && oa.ValueKind == JsonValueKind.Array)
            foreach (var o in oa.EnumerateArray()) orders.Add(new { id = o.TryGetProperty("id", out var oid) ? oid.GetInt64() : 0, name = o.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "", email = o.TryGetProperty("email", out var em) ? em.GetString() ?? "" : "", totalPrice = o.TryGetProperty("total_price", out var tpt) ? tpt.GetString() ?? "0" : "0", currency = o.TryGetProperty("currency", out var cr) ? cr.GetString() ?? "" : "", financialStatus = o.TryGetProperty("financial_status", out var fs2) ? fs2.GetString() ?? "" : "", createdAt = o.TryGetProperty("created_at", out var ca) ? ca.GetString() ?? "" : "" });
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { orders, count = orders.Count, success = true });
    }
}
