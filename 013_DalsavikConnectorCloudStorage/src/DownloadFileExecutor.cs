using System.Net.Http;
using System.Text.Json;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.CloudStorage;

/// <summary>
/// Downloads a file from supported storage backends into a local output path.
/// Supports local filesystem, S3-style HTTP endpoints, Azure Blob, and Google Cloud Storage.
/// </summary>
public sealed class DownloadFileExecutor : CapabilityExecutor
{
    public override string ConnectorId => "cloudStorage";
    public override string CapabilityId => "downloadFile";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var settings = node.Settings;
        // Defaults apply only to missing or null keys: provider "local", bucket folder "storage",
        // destination folder "downloads".
        var provider = settings.GetValueOrDefault("storageProvider")?.ToString() ?? "local";
        var containerBucket = settings.GetValueOrDefault("basePath")?.ToString() ?? "storage";
        var remotePath = settings.GetValueOrDefault("remotePath")?.ToString() ?? "";
        var localPath = settings.GetValueOrDefault("localPath")?.ToString() ?? "downloads";
        var accessKey = settings.GetValueOrDefault("accessKey")?.ToString() ?? "";

        var input = ResolveInput(node, ctx);
        if (input is JsonElement elem)
        {
            if (elem.ValueKind == JsonValueKind.Object)
            {
                // When the remotePath setting is empty, the input's filePath is tried first and
                // its remotePath only if that still leaves it empty, so filePath wins when an
                // input carries both.
                if (string.IsNullOrEmpty(remotePath) && elem.TryGetProperty("filePath", out var fp))
                    remotePath = fp.GetString() ?? remotePath;
                if (string.IsNullOrEmpty(remotePath) && elem.TryGetProperty("remotePath", out var rp))
                    remotePath = rp.GetString() ?? remotePath;
            }
        }

        // The sample reports a fixed 30.0 KB PDF and takes only the destination and file name from
        // the settings: localPath "downloads" with remotePath "reports/q1.pdf" gives
        // downloads/q1.pdf. It runs before validation, so an empty remotePath still succeeds.
        if (ctx.ExecutionMode == ExecutionMode.Test)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                localFilePath  = Path.Combine(localPath, Path.GetFileName(remotePath)),
                fileName       = Path.GetFileName(remotePath),
                fileSizeKb     = 30.0,
                contentType    = "application/pdf",
                savedToPath    = true,
                isSample       = true
            });

        if (string.IsNullOrWhiteSpace(remotePath))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Remote file path is required.");

        try
        {
            if (provider == "local")
            {
                // The source is resolved and checked the same way as in deletion, against
                // data/<basePath>/<remotePath>.
                containerBucket = UploadFileExecutor.SanitizePath(containerBucket);
                remotePath = UploadFileExecutor.SanitizePath(remotePath);
                var baseDir = Path.Combine(AppContext.BaseDirectory, "data");
                var sourceFile = Path.GetFullPath(Path.Combine(baseDir, containerBucket, remotePath));
                if (!UploadFileExecutor.IsContainedIn(sourceFile, baseDir))
                    return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Remote path is outside the allowed storage directory.");
                if (!File.Exists(sourceFile))
                    return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, $"File not found in storage: {remotePath}");

                // The destination folder is data/<localPath>, beside the bucket folder rather than
                // inside it, and is created if absent. Only the file name of remotePath is kept,
                // so source subfolders are flattened.
                localPath = UploadFileExecutor.SanitizePath(localPath);
                var localDir = Path.Combine(AppContext.BaseDirectory, "data", localPath);
                Directory.CreateDirectory(localDir);
                var destFile = Path.GetFullPath(Path.Combine(localDir, Path.GetFileName(remotePath)));
                if (!UploadFileExecutor.IsContainedIn(destFile, baseDir))
                    return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Download destination is outside the allowed data directory.");

                // An existing file of the same name in the destination is replaced.
                File.Copy(sourceFile, destFile, overwrite: true);

                // Size is read from the copy and rounded to one decimal: 1536 bytes gives 1536 /
                // 1024 = 1.5.
                var copiedInfo = new FileInfo(destFile);
                return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
                {
                    localFilePath  = destFile,
                    fileName       = copiedInfo.Name,
                    fileSizeKb     = Math.Round(copiedInfo.Length / 1024.0, 1),
                    contentType    = GetContentType(copiedInfo.Extension),
                    savedToPath    = true
                });
            }

            // Remote providers need the access key, sent below as a bearer token. An unknown
            // provider passes here and then throws in the switch.
            if (string.IsNullOrWhiteSpace(accessKey))
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, $"Access key is required for {provider} storage.");

            // Uses the same URL shapes as deletion, except that GCS adds alt=media so the response
            // body is the object content rather than its metadata.
            var url = provider switch
            {
                "s3"    => UploadFileExecutor.Endpoint(node) is { } s3Endpoint
                               ? $"{s3Endpoint}/{containerBucket}/{Uri.EscapeDataString(remotePath)}"
                               : $"https://{(containerBucket)}.s3.amazonaws.com/{Uri.EscapeDataString(remotePath)}",
                "azure" => $"{accessKey.TrimEnd('/')}/{(containerBucket)}/{Uri.EscapeDataString(remotePath)}",
                "gcs"   => $"{UploadFileExecutor.Endpoint(node) ?? "https://storage.googleapis.com"}/storage/v1/b/{(containerBucket)}/o/{Uri.EscapeDataString(remotePath)}?alt=media",
                _       => throw new NotSupportedException($"Unknown provider: {provider}")
            };

            var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.TryAddWithoutValidation("Authorization", $"Bearer {accessKey}");

            // Allows 60 seconds because the body is transferred. The shared handler is left
            // undisposed when this client goes away.
            using var http = new HttpClient(SharedHttpHandler.Instance, disposeHandler: false)
            {
                Timeout = TimeSpan.FromSeconds(60)
            };
            var resp = await http.SendAsync(req, ct);

            if (!resp.IsSuccessStatusCode)
            {
                var error = await resp.Content.ReadAsStringAsync(ct);
                return FailHttp(node, resp.StatusCode, error,
                    HttpUserMessage(resp.StatusCode, "download the file"));
            }

            // The destination is prepared only after a successful response, so a failed request
            // creates no folder.
            localPath = UploadFileExecutor.SanitizePath(localPath);
            var downloadsDir = Path.Combine(AppContext.BaseDirectory, "data", localPath);
            Directory.CreateDirectory(downloadsDir);
            var fileName = Path.GetFileName(remotePath);
            var downloadPath = Path.GetFullPath(Path.Combine(downloadsDir, fileName));
            if (!UploadFileExecutor.IsContainedIn(downloadPath, Path.Combine(AppContext.BaseDirectory, "data")))
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Download destination is outside the allowed data directory.");

            // The whole body is buffered in memory, then written, overwriting any file already at
            // downloadPath.
            var bytes = await resp.Content.ReadAsByteArrayAsync(ct);
            await File.WriteAllBytesAsync(downloadPath, bytes, ct);

            // The server's Content-Type header is preferred, including any parameters such as
            // charset; the extension table is used only when the header is absent.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                localFilePath  = downloadPath,
                fileName       = fileName,
                fileSizeKb     = Math.Round(bytes.Length / 1024.0, 1),
                contentType    = resp.Content.Headers.ContentType?.ToString() ?? GetContentType(Path.GetExtension(fileName)),
                savedToPath    = true
            });
        }
        catch (Exception ex)
        {
            // Catches unknown-provider, network, timeout and file system errors alike.
            return FailUser(node,
                "Unable to download the file. Check credentials, bucket, and object key.",
                ex, level: Microsoft.Extensions.Logging.LogLevel.Warning);
        }
    }

    /// <summary>
    /// Maps an extension, including its leading dot, to a MIME type while ignoring case, so ".JPEG"
    /// gives image/jpeg. An empty or unlisted extension gives application/octet-stream.
    /// </summary>
    private static string GetContentType(string ext) => ext.ToLowerInvariant() switch
    {
        ".pdf"  => "application/pdf",
        ".csv"  => "text/csv",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ".json" => "application/json",
        ".xml"  => "application/xml",
        ".txt"  => "text/plain",
        ".html" => "text/html",
        ".png"  => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        _       => "application/octet-stream"
    };
}
