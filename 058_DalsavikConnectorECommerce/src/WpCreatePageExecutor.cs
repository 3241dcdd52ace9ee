/*
 * Creates a WordPress page through the REST pages endpoint, using basic auth built from a username
 * and an application password. Title and content come from settings; when those are empty, they
 * are filled from an upstream JSON object. Replay mode returns a made-up page before any
 * credential check. A live call posts title, content, status and an optional parent. It then reads
 * id, rendered title, slug, status and link from the response.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.ECommerce;

// ── WordPress — Create Page ───────────────────────────────────────────────────
// Settings: siteUrl, username, appPassword, title, content, parentPageId,
//           postStatus (draft|publish), timeoutMs.

public sealed class WpCreatePageExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "wordpress";
    public override string CapabilityId => "wp.createPage";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance? device, ExecutionContext ctx, CancellationToken ct)
    {
        var s        = node.Settings;
        var siteUrl  = s.GetValueOrDefault("siteUrl")?.ToString()?.TrimEnd('/') ?? "";
        var user     = s.GetValueOrDefault("username")?.ToString()   ?? "";
        var pass     = s.GetValueOrDefault("appPassword")?.ToString() ?? "";
        // A missing or non-numeric timeoutMs falls back to 15000 ms.
        var timeout  = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out var ms) ? ms : 15_000;

        var title    = s.GetValueOrDefault("title")?.ToString()    ?? "";
        var content  = s.GetValueOrDefault("content")?.ToString()  ?? "";
        // The status defaults to "draft" and is sent exactly as given, without checking it against
        // the allowed values.
        var status   = s.GetValueOrDefault("postStatus")?.ToString() ?? "draft";
        var parentId = s.GetValueOrDefault("parentPageId")?.ToString() ?? "";

        var inputData = ResolveInput(node, ctx);
        // Upstream input is used only when it is a JSON object, and only to fill a title or
        // content that settings left empty.
        if (inputData is JsonElement input && input.ValueKind == JsonValueKind.Object)
        {
            if (string.IsNullOrEmpty(title)   && input.TryGetProperty("title",   out var t)) title   = t.GetString() ?? title;
            if (string.IsNullOrEmpty(content) && input.TryGetProperty("content", out var c)) content = c.GetString() ?? content;
        }

        // Replay comes before the credential and title checks, so it succeeds even without them.
        // The slug is derived locally, for example "About Us" becomes "about-us" with the link
        // siteUrl/about-us/.
        if (ctx.ExecutionMode == ExecutionMode.Replay)
        {
            var replayResult = new
            {
                pageId    = 10,
                title,
                slug      = title.ToLowerInvariant().Replace(' ', '-'),
                status,
                link      = $"{siteUrl}/{title.ToLowerInvariant().Replace(' ', '-')}/",
                created   = true,
                simulated = true,
            };
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, replayResult);
        }

        if (string.IsNullOrWhiteSpace(siteUrl) || string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(pass))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "WordPress: siteUrl, username, and appPassword are required.");

        if (string.IsNullOrWhiteSpace(title))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Page title is required.");

        var body = new Dictionary<string, object>
        {
            ["title"]   = title,
            ["content"] = content,
            ["status"]  = status
        };
        // A parent is sent only when it parses as a positive integer, so "0", blank or non-numeric
        // values leave it out.
        if (int.TryParse(parentId, out var pid) && pid > 0)
            body["parent"] = pid;

        var (ok, _, resBody, err) = await ECommerceHttpHelper.SendAsync(
            "POST", $"{siteUrl}/wp-json/wp/v2/pages", body,
            c => ECommerceHttpHelper.ApplyBasicAuth(c, user, pass),
            timeout, ct);

        // The helper's error message is passed through as-is, without a "WordPress" prefix.
        if (!ok) return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, err);

        // The title is read from title.rendered. The id is read as a 64-bit integer, and a missing
        // id gives 0.
        if (resBody is JsonElement el && el.ValueKind == JsonValueKind.Object)
        {
            var result = new
            {
                pageId  = el.TryGetProperty("id",     out var id2) ? id2.GetInt64() : 0L,
                title   = el.TryGetProperty("title",  out var t2)  && t2.TryGetProperty("rendered", out var tr2) ? tr2.GetString() ?? "" : "",
                slug    = el.TryGetProperty("slug",   out var s2)  ? s2.GetString() ?? "" : "",
                status  = el.TryGetProperty("status", out var st2) ? st2.GetString() ?? "" : "",
                link    = el.TryGetProperty("link",   out var l2)  ? l2.GetString() ?? "" : "",
                created = true,
            };
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, result);
        }

        // If the response body is not a JSON object, the step still reports success with pageId 0
        // and the title that was sent.
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
            new { pageId = 0, title, created = true });
    }
}
