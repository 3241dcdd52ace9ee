/*
 * Creates a WordPress post through the REST posts endpoint, using basic auth built from a username
 * and an application password. Settings supply the fields; an upstream JSON object can fill an
 * empty title or content. Replay mode returns a made-up post before any validation. A live call
 * adds excerpt, categories, tags and featured media only when they are given. ExtractPostResult
 * turns the response into the step result, and ParseIntList turns comma-separated ID settings into
 * integer arrays for the request body.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.ECommerce;

// ── WordPress — Create Post ───────────────────────────────────────────────────
// Settings: siteUrl, username, appPassword, title, content, excerpt,
//           postStatus (draft|publish), categories (comma-sep IDs), tags (comma-sep IDs),
//           featuredMediaId, timeoutMs.
//
// For data flow, upstream JSON can supply title / content.

public sealed class WpCreatePostExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "wordpress";
    public override string CapabilityId => "wp.createPost";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance? device, ExecutionContext ctx, CancellationToken ct)
    {
        var s        = node.Settings;
        var siteUrl  = s.GetValueOrDefault("siteUrl")?.ToString()?.TrimEnd('/') ?? "";
        var user     = s.GetValueOrDefault("username")?.ToString() ?? "";
        var pass     = s.GetValueOrDefault("appPassword")?.ToString() ?? "";
        // A missing or non-numeric timeoutMs falls back to 15000 ms.
        var timeout  = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out var ms) ? ms : 15_000;

        var title    = s.GetValueOrDefault("title")?.ToString()   ?? "";
        var content  = s.GetValueOrDefault("content")?.ToString() ?? "";
        var excerpt  = s.GetValueOrDefault("excerpt")?.ToString() ?? "";
        // The status defaults to "draft" and is passed through without checking it against the
        // allowed values.
        var status   = s.GetValueOrDefault("postStatus")?.ToString() ?? "draft";
        var cats     = s.GetValueOrDefault("categories")?.ToString() ?? "";
        var tags     = s.GetValueOrDefault("tags")?.ToString() ?? "";
        var mediaId  = s.GetValueOrDefault("featuredMediaId")?.ToString() ?? "";

        // Upstream data can supply title or content
        var inputData = ResolveInput(node, ctx);
        // Upstream input fills the title or content only when settings left it empty and the input
        // is a JSON object.
        if (inputData is JsonElement input && input.ValueKind == JsonValueKind.Object)
        {
            if (string.IsNullOrEmpty(title)   && input.TryGetProperty("title",   out var t))  title   = t.GetString() ?? title;
            if (string.IsNullOrEmpty(content) && input.TryGetProperty("content", out var c))  content = c.GetString() ?? content;
        }

        // Replay succeeds without credentials or a title. The link is always siteUrl/sample-post/,
        // and the date is the current UTC time in round-trip "o" format.
        if (ctx.ExecutionMode == ExecutionMode.Replay)
        {
            var replayResult = new
            {
                postId      = 42,
                title,
                slug        = title.ToLowerInvariant().Replace(' ', '-'),
                status,
                link        = $"{siteUrl}/sample-post/",
                date        = DateTime.UtcNow.ToString("o"),
                created     = true,
                simulated   = true,
            };
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, replayResult);
        }

        // The site URL and the credentials are checked separately, so each failure gives its own
        // message.
        if (string.IsNullOrWhiteSpace(siteUrl))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "WordPress: Site URL is required.");

        if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(pass))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "WordPress: username and Application Password are required.");

        if (string.IsNullOrWhiteSpace(title))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Post title is required.");

        // Build JSON body
        var body = new Dictionary<string, object>
        {
            ["title"]   = title,
            ["content"] = content,
            ["status"]  = status
        };
        // Optional fields go into the body only when they are set, so unset values are left out of
        // the request.
        if (!string.IsNullOrEmpty(excerpt)) body["excerpt"] = excerpt;
        // Non-numeric entries are dropped, so "3,x,7" sends categories [3, 7]. A list that is all
        // invalid still sends an empty array.
        if (!string.IsNullOrEmpty(cats))    body["categories"] = ParseIntList(cats);
        if (!string.IsNullOrEmpty(tags))    body["tags"]       = ParseIntList(tags);
        // Any value int.TryParse accepts is sent as featured_media. A blank or non-numeric value
        // is left out.
        if (int.TryParse(mediaId, out var midInt)) body["featured_media"] = midInt;

        var (ok, _, resBody, err) = await ECommerceHttpHelper.SendAsync(
            "POST", $"{siteUrl}/wp-json/wp/v2/posts", body,
            c => ECommerceHttpHelper.ApplyBasicAuth(c, user, pass),
            timeout, ct);

        if (!ok) return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, err);

        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, ExtractPostResult(resBody));
    }

    /// <summary>
    /// Maps a post response to the step result: the id as a 64-bit integer, title.rendered, slug,
    /// status, link and date_gmt. Any missing property becomes 0 or an empty string.
    /// </summary>
    internal static object ExtractPostResult(object? body)
    {
        if (body is JsonElement el && el.ValueKind == JsonValueKind.Object)
        {
            var id      = el.TryGetProperty("id",       out var idEl)  ? idEl.GetInt64()              : 0L;
            var title   = el.TryGetProperty("title",    out var tl) && tl.TryGetProperty("rendered", out var tr) ? tr.GetString() ?? "" : "";
            var slug    = el.TryGetProperty("slug",     out var sl)    ? sl.GetString() ?? ""    : "";
            var estatus = el.TryGetProperty("status",   out var st)    ? st.GetString() ?? ""    : "";
            var link    = el.TryGetProperty("link",     out var ln)    ? ln.GetString() ?? ""    : "";
            var dateVal = el.TryGetProperty("date_gmt", out var dt)    ? dt.GetString() ?? ""    : "";

            return new
            {
                postId  = id,
                title,
                slug,
                status  = estatus,
                link,
                date    = dateVal,
                created = true,
            };
        }
        // A body that is not a JSON object still yields created=true with all fields zero or
        // empty, matching the success path above.
        return new { postId = 0, title = "", slug = "", status = "", link = "", date = "", created = true };
    }

    /// <summary>
    /// Splits on commas, trims each entry, skips empty ones and keeps only entries that parse as
    /// int. For example, " 4, ,9,a" becomes [4, 9].
    /// </summary>
    internal static int[] ParseIntList(string csv) =>
        csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
           .Where(s => int.TryParse(s, out _))
           .Select(int.Parse)
           .ToArray();
}
