/*
 * Uploads one local file to the media endpoint, taking the path from settings or, when that is
 * blank, from upstream input; preview mode returns a made-up result built from the file name. In a
 * real run the path is stripped of traversal tokens, resolved under a "data" folder beside the
 * application, and checked to stay inside that folder and to exist. The file is then read whole
 * into memory. The bytes are posted as the raw body with a Content-Disposition file name, a MIME
 * type chosen by extension, and a hand-built Basic Authorization header, through an HttpClient
 * over a shared handler. The JSON reply is reduced to id, source URL and MIME type, and HTTP
 * errors and exceptions become failed outcomes.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Microsoft.Extensions.Logging;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.ECommerce;

/// <summary>
/// Uploads a media file to a WordPress site via the REST API (POST /wp-json/wp/v2/media).
/// Sends the raw file bytes with a Content-Disposition header. Authentication uses application password.
/// </summary>
public sealed class WpUploadMediaExecutor : CapabilityExecutor
{
    public override string ConnectorId => "wordpress";
    public override string CapabilityId => "wp.uploadMedia";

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
        var filePath = s.GetValueOrDefault("filePath")?.ToString() ?? "";
        var altText = s.GetValueOrDefault("altText")?.ToString();
        var caption = s.GetValueOrDefault("caption")?.ToString();

        // Resolve input overrides
        var incoming = ResolveInput(node, ctx);
        if (incoming is System.Text.Json.JsonElement incomingEl && incomingEl.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            if (string.IsNullOrEmpty(filePath) && incomingEl.TryGetProperty("filePath", out var fileEl)) filePath = fileEl.GetString() ?? filePath;
        }

        if (ctx.ExecutionMode == ExecutionMode.Preview)
        {
            // The preview reports id 99 and image/jpeg whatever the file's extension.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                id = 99,
                title = Path.GetFileName(filePath),
                fileUrl = siteUrl + "/wp-content/uploads/" + Path.GetFileName(filePath),
                mimeType = "image/jpeg",
                success = true,
                preview = true
            });
        }

        if (string.IsNullOrWhiteSpace(siteUrl) || string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(pass))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "WordPress: siteUrl, username, and appPassword are required.");
        if (string.IsNullOrWhiteSpace(filePath))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "File path is required for media upload.");

        // Prevent path traversal: strip drive letters, forward/back-slashes, parent refs
        filePath = filePath.Replace("..", "").Replace("~", "");
        // A colon as the second character marks a drive letter, which is dropped, so
        // "C:photos/a.png" becomes "photos/a.png".
        if (filePath.Length >= 2 && filePath[1] == ':')
            filePath = filePath[2..];
        // Leading separators are trimmed so Path.Combine treats the rest as relative; a rooted
        // second argument such as "/etc/x" would otherwise replace dataDir entirely.
        filePath = filePath.TrimStart('/', '\\');

        // Resolve absolute path if relative, confined to data directory
        var dataDir = Path.Combine(AppContext.BaseDirectory, "data");
        var absPath = Path.GetFullPath(Path.Combine(dataDir, filePath));
        // GetFullPath normalises the combined path, and the prefix must include a trailing
        // separator, so a sibling folder such as "data2" fails the test; the data folder itself is
        // also accepted, and the comparison ignores case.
        if (!absPath.StartsWith(Path.GetFullPath(dataDir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            && !absPath.Equals(Path.GetFullPath(dataDir), StringComparison.OrdinalIgnoreCase))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "File path is outside the allowed data directory.");

        // The error message shows the cleaned relative path, not the absolute one.
        if (!File.Exists(absPath))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "File not found: " + filePath);

        try
        {
            var fileName = Path.GetFileName(absPath);
            // The same cancellation token governs both this read and the later send.
            var fileBytes = await File.ReadAllBytesAsync(absPath, ct);

            // Send the file as the raw request body
            using var reqMsg = new System.Net.Http.HttpRequestMessage(
                System.Net.Http.HttpMethod.Post, siteUrl + "/wp-json/wp/v2/media");
            // This request is built directly rather than through ECommerceHttpHelper.SendAsync, so
            // the Basic credential, Base64 of UTF-8 "user:pass", is set by hand.
            var credentials = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(user + ":" + pass));
            reqMsg.Headers.TryAddWithoutValidation("Authorization", "Basic " + credentials);
            reqMsg.Content = new System.Net.Http.ByteArrayContent(fileBytes);
            // The quoted file name in Content-Disposition tells the endpoint what to call the
            // stored file.
            reqMsg.Content.Headers.TryAddWithoutValidation("Content-Disposition", "attachment; filename=\"" + fileName + "\"");
            reqMsg.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(GetMimeType(Path.GetExtension(fileName)));

            // disposeHandler: false keeps the shared handler alive when this client is disposed;
            // the 60-second timeout is fixed because this executor reads no timeoutMs setting.
            using var http = new System.Net.Http.HttpClient(Dalsavik.Core.Connectors.SharedHttpHandler.Instance, disposeHandler: false)
            {
                Timeout = TimeSpan.FromSeconds(60)
            };

            using var resp = await http.SendAsync(reqMsg, ct);

            var body = await resp.Content.ReadAsStringAsync(ct);
            // Non-success codes fail with a status-specific message from HttpUserMessage, and the
            // raw response body is passed to FailHttp.
            if (!resp.IsSuccessStatusCode)
                return FailHttp(node, resp.StatusCode, body, HttpUserMessage(resp.StatusCode, "upload media to WordPress"));

            // A success body that is not valid JSON throws here and is reported through the catch
            // below.
            var json = System.Text.Json.JsonDocument.Parse(body).RootElement;
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                id = json.TryGetProperty("id", out var idEl) ? idEl.GetInt64() : 0,
                title = fileName,
                fileUrl = json.TryGetProperty("source_url", out var urlEl) ? urlEl.GetString() ?? "" : "",
                mimeType = json.TryGetProperty("mime_type", out var mimeEl) ? mimeEl.GetString() ?? "" : "",
                success = true
            });
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation and file I/O errors, ends in one generic
            // user-facing failure logged at Warning level.
            return FailUser(node,
                "Unable to upload media to WordPress. Check site URL, credentials, and file.",
                ex, LogLevel.Warning);
        }
    }

    /// <summary>
    /// Extension matching ignores case, so ".JPG" maps to image/jpeg, and an unknown or empty
    /// extension falls back to application/octet-stream.
    /// </summary>
    private static string GetMimeType(string ext) => ext.ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".svg" => "image/svg+xml",
        ".pdf" => "application/pdf",
        ".mp4" => "video/mp4",
        ".mp3" => "audio/mpeg",
        _ => "application/octet-stream",
    };
}
