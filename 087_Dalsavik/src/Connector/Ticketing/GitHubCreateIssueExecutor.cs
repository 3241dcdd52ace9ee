/*
 * Creates a GitHub issue from a workflow node. The owner, repo, token, title and body are resolved
 * against the node input and global variables, then checked. In Test mode they are echoed back
 * without a request. Otherwise a JSON body with the title, body and optional labels is posted with
 * bearer authentication, and the whole parsed response becomes the step output. Error statuses and
 * exceptions, timeouts included, become failed outcomes.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.Ticketing;

public sealed class GitHubCreateIssueExecutor : CapabilityExecutor
{
    public override string ConnectorId => "ticketing";

    public override string CapabilityId => "githubCreateIssue";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var s    = node.Settings;
        var input = ResolveInput(node, ctx);
        var owner = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("owner")?.ToString()  , input, ctx, ct);
        var repo  = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("repo")?.ToString()   , input, ctx, ct);
        var ghToken = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("ghToken")?.ToString(), input, ctx, ct);
        var title = (await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("title")?.ToString(), input, ctx, ct))!;
        var body  = (await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("body")?.ToString(), input, ctx, ct)) ?? "";
        // Labels are read raw from settings and are not resolved through global variables.
        var labelsCsv = s.GetValueOrDefault("labels")?.ToString() ?? "";
        var timeoutMs = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out var t) ? t : 15000;
        // This is logged before validation, so the owner, repo or title may still be null or blank
        // here. The token is not included in the log.
        Logger.LogDebug("[github.createIssue] Entry — node='{NodeId}' repo={Owner}/{Repo} title='{Title}'",
            node.NodeId, owner, repo, title);

        if (string.IsNullOrWhiteSpace(owner) || string.IsNullOrWhiteSpace(repo))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Owner and repository are required.");
        if (string.IsNullOrWhiteSpace(ghToken))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "GitHub token is required.");
        if (string.IsNullOrWhiteSpace(title))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Issue title is required.");

        // Test mode returns only the echoed owner, repo and title, with no simulated issue number
        // or URL.
        if (ctx.ExecutionMode == ExecutionMode.Test)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { owner, repo, title, testMode = true });

        // Trailing slashes are trimmed, and a missing or empty value falls back to the public API
        // host.
        var apiBaseUrl = s.GetValueOrDefault("apiBaseUrl")?.ToString()?.TrimEnd('/') is { Length: > 0 } ab ? ab : "https://api.github.com";
        var endpoint = $"{apiBaseUrl}/repos/{Uri.EscapeDataString(owner)}/{Uri.EscapeDataString(repo)}/issues";
        // Entries are trimmed and blank ones are dropped, so "bug, ui,,urgent" becomes
        // ["bug","ui","urgent"].
        var labels   = string.IsNullOrWhiteSpace(labelsCsv) ? Array.Empty<string>() : labelsCsv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var payload  = new Dictionary<string, object?> { ["title"] = title, ["body"] = body };
        // The labels key is left out entirely when no label remains.
        if (labels.Length > 0) payload["labels"] = labels;

        try
        {
            using var http = new HttpClient(SharedHttpHandler.Instance, disposeHandler: false) { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", ghToken);
            // Every request from this client carries a User-Agent header, which GitHub's REST API
            // requires.
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Dalsavik/1.0");
            http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));

            using var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            using var resp = await http.PostAsync(endpoint, content, ct);
            var responseText = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
                return FailHttp(node, resp.StatusCode, responseText, HttpUserMessage(resp.StatusCode, "create the GitHub issue"));

            var parsed = JsonSerializer.Deserialize<JsonElement>(responseText);
            // The raw response JSON is passed through unchanged, so downstream nodes see the
            // service's own field names.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, parsed);
        }
        catch (Exception ex)
        {
            return FailUser(node, "Unable to create the GitHub issue. Check the token, repository, and issue title.", ex, LogLevel.Warning);
        }
    }
}
