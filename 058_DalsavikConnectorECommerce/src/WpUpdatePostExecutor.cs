/*
 * Builds a partial update for one post from node settings, takes the post id from upstream input
 * only when the setting is blank, and sends the update as a PUT to that post's endpoint with Basic
 * authentication. Preview mode echoes the settings back without any network call. Outside preview,
 * the checks run in this order: site URL and both credentials, then the post id, then at least one
 * non-empty field. The response is shaped by the ExtractPostResult helper defined on
 * WpCreatePostExecutor.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.ECommerce;

/// <summary>
/// Updates an existing post or page on a WordPress site via the REST API (PUT /wp-json/wp/v2/posts/{id}).
/// Supports updating title, content, and status. Authentication uses application password.
/// </summary>
public sealed class WpUpdatePostExecutor : CapabilityExecutor
{
    public override string ConnectorId => "wordpress";
    public override string CapabilityId => "wp.updatePost";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        ExecutionContext ctx,
        CancellationToken ct)
    {
        var s = node.Settings;
        var siteUrl = s.GetValueOrDefault("siteUrl")?.ToString()?.TrimEnd('/') ?? "";
        var user = s.GetValueOrDefault("username")?.ToString() ?? "";
        var pass = s.GetValueOrDefault("appPassword")?.ToString() ?? "";
        var timeoutMs = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out var t) ? t : 15000;
        var postId = s.GetValueOrDefault("postId")?.ToString() ?? "";
        var title = s.GetValueOrDefault("title")?.ToString() ?? "";
        var postContent = s.GetValueOrDefault("content")?.ToString() ?? "";
        var postStatus = s.GetValueOrDefault("postStatus")?.ToString() ?? "";

        // Resolve input overrides
        var incoming = ResolveInput(node, ctx);
        if (incoming is System.Text.Json.JsonElement incomingEl && incomingEl.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            // ToString() rather than GetString() also accepts a numeric id, so an input of
            // {"postId": 42} gives "42".
            if (string.IsNullOrEmpty(postId) && incomingEl.TryGetProperty("postId", out var idEl)) postId = idEl.ToString();
        }

        if (ctx.ExecutionMode == ExecutionMode.Preview)
        {
            // Status defaults to "publish" only in this preview payload; the real request leaves
            // status out when it is empty.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { id = postId, title = title, content = "", status = string.IsNullOrEmpty(postStatus) ? "publish" : postStatus, link = siteUrl + "/sample-post/", updated = DateTime.UtcNow.ToString("o"), success = true, preview = true });
        }

        // Unlike listing, an update requires credentials, so Basic auth is applied unconditionally
        // in the request below.
        if (string.IsNullOrWhiteSpace(siteUrl) || string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(pass))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "WordPress: siteUrl, username, and appPassword are required.");
        if (string.IsNullOrWhiteSpace(postId))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Post ID is required.");

        // Only non-empty fields are added, so a node with only a title set sends a body holding
        // just the "title" key.
        var body = new Dictionary<string, object?>();
        if (!string.IsNullOrEmpty(title)) body["title"] = title;
        if (!string.IsNullOrEmpty(postContent)) body["content"] = postContent;
        if (!string.IsNullOrEmpty(postStatus)) body["status"] = postStatus;

        // With no title, content or status the step fails here, before any request is sent.
        if (body.Count == 0)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "At least one field (title, content, or status) must be provided for update.");

        // postId is appended to the path as given, so an id of 42 targets
        // ".../wp-json/wp/v2/posts/42".
        var url = siteUrl + "/wp-json/wp/v2/posts/" + postId;

        var (ok, _, data, err) = await ECommerceHttpHelper.SendAsync("PUT", url, body,
            c => ECommerceHttpHelper.ApplyBasicAuth(c, user, pass), timeoutMs, ct);

        if (!ok)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, err);

        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, WpCreatePostExecutor.ExtractPostResult(data));
    }
}
