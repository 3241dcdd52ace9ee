/*
 * Reads connection and filter settings from the node, lets upstream input supply a search term or
 * status only when the settings leave them empty, then either returns two sample posts in preview
 * mode or sends a GET to the posts endpoint. The query string always carries per_page and page,
 * and adds status, search and categories only when they are set. A JSON array in the response is
 * projected into a flat list of id, title, slug, status, link and GMT date, and the step output
 * reports that list with its count.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.ECommerce;

/// <summary>
/// Lists posts from a WordPress site using the REST API (GET /wp-json/wp/v2/posts).
/// Supports filtering by status, category, search term, and pagination.
/// </summary>
public sealed class WpListPostsExecutor : CapabilityExecutor
{
    public override string ConnectorId => "wordpress";
    public override string CapabilityId => "wp.listPosts";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        ExecutionContext ctx,
        CancellationToken ct)
    {
        var s = node.Settings;
        // Trailing slashes are trimmed so that appending "/wp-json/..." later never produces a
        // double slash.
        var siteUrl = s.GetValueOrDefault("siteUrl")?.ToString()?.TrimEnd('/') ?? "";
        var user = s.GetValueOrDefault("username")?.ToString() ?? "";
        var pass = s.GetValueOrDefault("appPassword")?.ToString() ?? "";
        // A missing or non-numeric timeoutMs falls back to 15000 ms, so both an absent value and
        // "abc" give 15000.
        var timeoutMs = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out var t) ? t : 15000;
        var filterStatus = s.GetValueOrDefault("filterStatus")?.ToString() ?? "";
        var searchTerm = s.GetValueOrDefault("search")?.ToString() ?? "";
        var categories = s.GetValueOrDefault("categories")?.ToString() ?? "";
        // perPage and page stay strings that default to "10" and "1", and they go into the query
        // exactly as given.
        var perPage = s.GetValueOrDefault("perPage")?.ToString() ?? "10";
        var page = s.GetValueOrDefault("page")?.ToString() ?? "1";

        // Resolve input overrides
        var incoming = ResolveInput(node, ctx);
        if (incoming is System.Text.Json.JsonElement incomingEl && incomingEl.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            // Input only fills a value the settings left empty, so a configured search term wins
            // over an incoming one; a JSON null makes GetString return null, and the ?? then keeps
            // the previous value.
            if (string.IsNullOrEmpty(searchTerm) && incomingEl.TryGetProperty("search", out var searchEl))
                searchTerm = searchEl.GetString() ?? searchTerm;
            if (string.IsNullOrEmpty(filterStatus) && incomingEl.TryGetProperty("filterStatus", out var statusEl))
                filterStatus = statusEl.GetString() ?? filterStatus;
        }

        // Preview returns before the site URL check, so a preview succeeds with no URL configured,
        // and the sample links are then bare paths.
        if (ctx.ExecutionMode == ExecutionMode.Preview)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                posts = new[]
                {
                    new { id = 1, title = "Sample Post", slug = "sample-post", status = "publish", link = siteUrl + "/sample-post/", date = DateTime.UtcNow.AddDays(-1).ToString("o") },
                    new { id = 2, title = "Draft Post", slug = "draft-post", status = "draft", link = siteUrl + "/?p=2", date = DateTime.UtcNow.ToString("o") }
                },
                count = 2, success = true, preview = true
            });
        }

        var queryParams = new List<string> { "per_page=" + perPage, "page=" + page };
        // Only the site URL is required here; the auth callback below applies Basic auth only when
        // both username and password are non-blank.
        if (string.IsNullOrWhiteSpace(siteUrl))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "WordPress: Site URL is required.");
        // Filter values are percent-encoded, so a search of "red shoes" becomes
        // "search=red%20shoes" and categories "3,7" becomes "categories=3%2C7".
        if (!string.IsNullOrEmpty(filterStatus))
            queryParams.Add("status=" + Uri.EscapeDataString(filterStatus));
        if (!string.IsNullOrEmpty(searchTerm))
            queryParams.Add("search=" + Uri.EscapeDataString(searchTerm));
        if (!string.IsNullOrEmpty(categories))
            queryParams.Add("categories=" + Uri.EscapeDataString(categories));

        var url = siteUrl + "/wp-json/wp/v2/posts?" + string.Join("&", queryParams);

        var (ok, _, data, err) = await ECommerceHttpHelper.SendAsync(
            "GET", url, null,
            c => { if (!string.IsNullOrWhiteSpace(user) && !string.IsNullOrWhiteSpace(pass)) ECommerceHttpHelper.ApplyBasicAuth(c, user, pass); },
            timeoutMs, ct);

        if (!ok)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, err);

        var posts = new List<object>();

        // A response body that is not a JSON array gives an empty list and count 0, not a failure.
        if (data is System.Text.Json.JsonElement el && el.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (var item in el.EnumerateArray())
            {
                // A missing property falls back to 0 or an empty string; title comes from the
                // nested rendered field, and date comes from date_gmt rather than the local date.
                posts.Add(new
                {
                    id = item.TryGetProperty("id", out var id) ? id.GetInt64() : 0,
                    title = item.TryGetProperty("title", out var title) && title.TryGetProperty("rendered", out var tr) ? tr.GetString() ?? "" : "",
                    slug = item.TryGetProperty("slug", out var slug) ? slug.GetString() ?? "" : "",
                    status = item.TryGetProperty("status", out var status) ? status.GetString() ?? "" : "",
                    link = item.TryGetProperty("link", out var link) ? link.GetString() ?? "" : "",
                    date = item.TryGetProperty("date_gmt", out var date) ? date.GetString() ?? "" : ""
                });
            }
        }

        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { posts, count = posts.Count, success = true });
    }
}
