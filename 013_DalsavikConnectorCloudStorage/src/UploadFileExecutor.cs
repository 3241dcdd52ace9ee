/*
 * Carries out the uploadFile capability. It reads the node's settings, fills a missing source or
 * destination from the previous step's JSON object output, and then takes one of two paths. The
 * local path copies the file inside a data folder next to the application. The cloud path reads
 * the whole file and PUTs its bytes to S3, Azure or GCS with a bearer token. Mock executions
 * return a fixed result before any validation or file access. Both paths run the source through
 * SanitizePath and IsContainedIn, so it must resolve under that data folder. Exceptions raised
 * inside either path become one generic user message via FailUser.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Microsoft.Extensions.Logging;

namespace Dalsavik.Connector.CloudStorage;

using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

// ── Upload File ───────────────────────────────────────────────────────────
public sealed class UploadFileExecutor : CapabilityExecutor
{
    /// <summary>
    /// Paired with the uploadFile capability declared in CloudStorageConnectorDefinition.
    /// </summary>
    public override string ConnectorId    => "cloudStorage";
    public override string CapabilityId   => "uploadFile";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s           = node.Settings;
        // The fallbacks apply only when a key is missing or null, not when it is empty. An empty
        // provider is not "local", so it reaches UploadCloud and ends in the "Unknown storage
        // provider" failure once the source and access key pass their checks.
        var provider    = s.GetValueOrDefault("storageProvider")?.ToString() ?? "local";
        var basePath    = s.GetValueOrDefault("basePath")?.ToString() ?? "storage";
        var source      = s.GetValueOrDefault("sourceFilePath")?.ToString() ?? "";
        var dest        = s.GetValueOrDefault("destinationPath")?.ToString() ?? "";
        // The comparison is case-sensitive, so "False", an empty value or a missing key all mean
        // overwrite.
        var overwrite   = s.GetValueOrDefault("overwrite")?.ToString() != "false";
        var accessKey   = s.GetValueOrDefault("accessKey")?.ToString() ?? "";

        // Resolve source from pipeline if not set
        var input = ResolveInput(node, ctx);
        // Settings take precedence; input only fills blanks. Example: an empty destination with
        // input {filePath:"out/r.pdf", fileName:"r.pdf"} gives source "out/r.pdf" and destination
        // "r.pdf". destinationPath is tried before fileName. GetString throws on a non-string JSON
        // value, and this happens outside the try below.
        if (input is JsonElement el && el.ValueKind == JsonValueKind.Object)
        {
            if (string.IsNullOrEmpty(source) && el.TryGetProperty("filePath", out var pathProp))
                source = pathProp.GetString() ?? source;
            if (string.IsNullOrEmpty(dest) && el.TryGetProperty("destinationPath", out var dstProp))
                dest = dstProp.GetString() ?? dest;
            if (string.IsNullOrEmpty(dest) && el.TryGetProperty("fileName", out var fnProp))
                dest = fnProp.GetString() ?? dest;
        }

        // Returns before the required-field checks, so an empty destination still yields ok with
        // an empty filePath. The size is always 25.0.
        if (ctx.ExecutionMode == ExecutionMode.Mock)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { filePath = dest, fileName = Path.GetFileName(dest), fileSizeKb = 25.0,
                      uploadedAt = DateTime.UtcNow.ToString("o"), ok = true, mock = true });
        }

        // The destination is checked before the source, so when both are missing only the
        // destination error is reported.
        if (string.IsNullOrWhiteSpace(dest))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Destination path is required.");
        if (string.IsNullOrWhiteSpace(source))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Source file path is required. Provide the path to the file to upload.");

        try
        {
            if (provider == "local")
            {
                return await UploadLocal(node, basePath, source, dest, overwrite, ct);
            }
            else
            {
                return await UploadCloud(node, provider, basePath, source, dest, accessKey, ct);
            }
        }
        catch (Exception ex)
        {
            return FailUser(node, "Unable to upload the file. Check credentials, bucket, and file path.", ex);
        }
    }

    private static async Task<StepOutcome> UploadLocal(NodeInstance node, string basePath,
        string source, string dest, bool overwrite, CancellationToken ct)
    {
        // basePath is sanitized too, so it cannot be absolute or climb out of the data folder, for
        // example "C:\\x" becomes "x".
        basePath = SanitizePath(basePath);
        dest = SanitizePath(dest);
        source = SanitizePath(source);

        // Base the storage tree under a fixed app data directory, never under absolute
        // user-supplied paths, and prevent escaping the allowed directory.
        var dataRoot   = Path.Combine(AppContext.BaseDirectory, "data");
        // The destination is joined under the base path. Containment is checked against dataRoot,
        // so any location inside the data folder passes.
        var storageDir = Path.Combine(dataRoot, basePath);
        var destFull   = Path.GetFullPath(Path.Combine(storageDir, dest));
        if (!IsContainedIn(destFull, dataRoot))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Destination path is outside the allowed storage directory.");

        // Runs before the source checks, so the destination folders exist even if the step then
        // fails on the source.
        Directory.CreateDirectory(Path.GetDirectoryName(destFull)!);

        // The source is resolved against dataRoot, not the base path. With basePath "storage",
        // source "in/a.pdf" and dest "r.pdf", the copy goes from data/in/a.pdf to
        // data/storage/r.pdf.
        var sourceFull = Path.GetFullPath(Path.Combine(dataRoot, source));
        if (!IsContainedIn(sourceFull, dataRoot))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Source path is outside the allowed data directory.");
        if (!File.Exists(sourceFull))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                $"Source file not found: {source}");

        // File.Copy would also throw here when overwrite is false, but this check returns a
        // readable message instead of the generic catch message.
        if (!overwrite && File.Exists(destFull))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                $"File already exists at destination: {dest}. Enable 'Overwrite' to replace it.");

        // The copy itself is synchronous. The token only stops Task.Run from starting it and does
        // not interrupt a copy in progress.
        await Task.Run(() => File.Copy(sourceFull, destFull, overwrite), ct);

        var info = new FileInfo(destFull);
        // filePath echoes the sanitized relative destination, not the full path. The size is
        // rounded to one decimal, so 1536 bytes reports 1.5.
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
            new { filePath = dest, fileName = info.Name,
                  fileSizeKb = Math.Round(info.Length / 1024.0, 1),
                  uploadedAt = DateTime.UtcNow.ToString("o"), ok = true });
    }

    private async Task<StepOutcome> UploadCloud(NodeInstance node, string provider, string bucket,
        string source, string dest, string accessKey, CancellationToken ct)
    {
        // Only the source is sanitized here. The bucket is inserted into the URL as given, and the
        // destination is percent-escaped instead.
        source = SanitizePath(source);

        // Restrict the cloud upload source to the same fixed app data root.
        var dataRoot   = Path.Combine(AppContext.BaseDirectory, "data");
        var sourceFull = Path.GetFullPath(Path.Combine(dataRoot, source));
        if (!IsContainedIn(sourceFull, dataRoot))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Source path is outside the allowed data directory.");
        if (!File.Exists(sourceFull))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                $"Source file not found: {source}");

        // Checked after the file's existence, so a missing file is reported even when the key is
        // also blank.
        if (string.IsNullOrWhiteSpace(accessKey))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                $"Access key/connection string is required for {provider} storage.");

        // The whole file is held in memory before sending, and the same byte count supplies
        // fileSizeKb in the result.
        var fileBytes = await File.ReadAllBytesAsync(sourceFull, ct);

        // Build the correct API base URL and auth header per provider
        string uploadUrl;
        HttpRequestMessage request;

        switch (provider)
        {
            case "s3":
                uploadUrl = Endpoint(node) is { } s3Endpoint
                    ? $"{s3Endpoint}/{bucket}/{Uri.EscapeDataString(dest)}"
                    : $"https://{bucket}.s3.amazonaws.com/{Uri.EscapeDataString(dest)}";
                request = new HttpRequestMessage(HttpMethod.Put, uploadUrl)
                {
                    Content = new ByteArrayContent(fileBytes)
                };
                request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {accessKey}");
                break;

            case "azure":
                // For Azure the access key setting supplies the URL base, after trailing slashes
                // are trimmed, and the same value is also sent as the bearer token.
                uploadUrl = $"{accessKey.TrimEnd('/')}/{bucket}/{Uri.EscapeDataString(dest)}";
                request = new HttpRequestMessage(HttpMethod.Put, uploadUrl)
                {
                    Content = new ByteArrayContent(fileBytes)
                };
                request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {accessKey}");
                break;

            case "gcs":
                // GCS takes the object name as a query parameter rather than as part of the path.
                uploadUrl = $"{Endpoint(node) ?? "https://storage.googleapis.com"}/upload/storage/v1/b/{bucket}/o?uploadType=media&name={Uri.EscapeDataString(dest)}";
                request = new HttpRequestMessage(HttpMethod.Put, uploadUrl)
                {
                    Content = new ByteArrayContent(fileBytes)
                };
                request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {accessKey}");
                break;

            default:
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                    $"Unknown storage provider: {provider}");
        }

        // A short-lived client over the shared handler. Passing disposeHandler: false leaves that
        // handler usable after this client is disposed. The 60-second timeout covers the whole
        // send.
        using var http = new HttpClient(SharedHttpHandler.Instance, disposeHandler: false)
        {
            Timeout = TimeSpan.FromSeconds(60)
        };
        var resp = await http.SendAsync(request, ct);

        if (!resp.IsSuccessStatusCode)
        {
            // The raw response body goes to FailHttp, alongside a status-based message built by
            // HttpUserMessage for the "upload the file" action.
            var body = await resp.Content.ReadAsStringAsync(ct);
            return FailHttp(node, resp.StatusCode, body,
                HttpUserMessage(resp.StatusCode, "upload the file"));
        }

        // filePath is reported as bucket/dest, for example "b/r/a.pdf", unescaped.
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
            new { filePath = $"{bucket}/{dest}", fileName = Path.GetFileName(dest),
                  fileSizeKb = Math.Round(fileBytes.Length / 1024.0, 1),
                  uploadedAt = DateTime.UtcNow.ToString("o"), ok = true });
    }

    /// <summary>
    /// The optional endpointUrl setting: the S3 or GCS address to call instead of the public one
    /// (S3 then takes path-style URLs, {endpoint}/{bucket}/{key}). Blank keeps the public address.
    /// </summary>
    internal static string? Endpoint(NodeInstance node) =>
        node.Settings.GetValueOrDefault("endpointUrl")?.ToString()?.TrimEnd('/') is { Length: > 0 } e ? e : null;

    /// <summary>
    /// Strips markers in a fixed order: the ".." pairs, then "~", then invalid path characters,
    /// then a drive prefix and leading separators. For example, "C:\\..\\foo" becomes "C:\\\\foo",
    /// then "\\\\foo", then "foo".
    /// </summary>
    internal static string SanitizePath(string path)
    {
        path = path.Replace("..", "").Replace("~", "");
        var invalidChars = Path.GetInvalidPathChars();
        path = new string(path.Where(c => !invalidChars.Contains(c)).ToArray());
        if (path.Length >= 2 && path[1] == ':') path = path[2..];
        path = path.TrimStart('/', '\\');
        return path;
    }

    /// <summary>
    /// Strings up to max characters are returned unchanged. With the default of 200, a
    /// 250-character string becomes its first 200 characters plus "...", 203 in all.
    /// </summary>
    internal static string Truncate(string s, int max = 200) => s.Length <= max ? s : s[..max] + "...";

    /// <summary>Returns true if fullPath is equal to or nested under allowedBase.</summary>
    internal static bool IsContainedIn(string fullPath, string allowedBase)
    {
        var normalized = Path.GetFullPath(fullPath);
        var normalizedBase = Path.GetFullPath(allowedBase);
        // Ensure the base ends with a separator so "data-other" doesn't match "data"
        if (!normalizedBase.EndsWith(Path.DirectorySeparatorChar))
            normalizedBase += Path.DirectorySeparatorChar;
        // The comparison ignores case, so a path differing from the base only in letter case is
        // treated as contained on every platform.
        return normalized.StartsWith(normalizedBase, StringComparison.OrdinalIgnoreCase);
    }
}
