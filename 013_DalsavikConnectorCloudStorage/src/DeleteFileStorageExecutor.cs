/*
 * Removes one file for the cloudStorage connector's deleteFile capability. The file is either
 * removed from a folder under the application's data directory or deleted by an HTTP DELETE sent
 * to an S3, Azure or GCS URL. ExecuteAsync reads the node settings and lets an object input supply
 * the path when the setting is empty. In test mode it returns a sample result; otherwise it
 * validates the path and branches on storageProvider. Path cleaning, containment checks and custom
 * endpoints come from UploadFileExecutor helpers, the HTTP client borrows
 * SharedHttpHandler.Instance, and any thrown exception becomes a user-facing failure logged at
 * Warning level.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.CloudStorage;

/// <summary>
/// Deletes a file from supported storage backends.
/// </summary>
public sealed class DeleteFileStorageExecutor : CapabilityExecutor
{
    public override string ConnectorId => "cloudStorage";
    public override string CapabilityId => "deleteFile";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var settings = node.Settings;
        // Each setting falls back to its default only when the key is missing or null. A present
        // empty string is kept, which for filePath leaves room for the input below to fill it.
        var provider = settings.GetValueOrDefault("storageProvider")?.ToString() ?? "local";
        var containerBucket = settings.GetValueOrDefault("basePath")?.ToString() ?? "storage";
        var filePath = settings.GetValueOrDefault("filePath")?.ToString() ?? "";
        var accessKey = settings.GetValueOrDefault("accessKey")?.ToString() ?? "";

        var input = ResolveInput(node, ctx);
        if (input is JsonElement elem)
        {
            if (elem.ValueKind == JsonValueKind.Object)
            {
                // The configured filePath wins; the input's filePath property is used only when
                // the setting is empty, and a JSON null there leaves the value unchanged.
                if (string.IsNullOrEmpty(filePath) && elem.TryGetProperty("filePath", out var fp))
                    filePath = fp.GetString() ?? filePath;
            }
        }

        // Test mode returns a sample before the path is validated or any storage is touched, so an
        // empty path still succeeds here with empty deletedPath and fileName.
        if (ctx.ExecutionMode == ExecutionMode.Test)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                deletedPath  = filePath,
                fileName     = Path.GetFileName(filePath),
                deleted      = true,
                isSample     = true
            });

        if (string.IsNullOrWhiteSpace(filePath))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "File path is required.");

        try
        {
            if (provider == "local")
            {
                // Both path parts are cleaned before combining, and GetFullPath resolves any
                // remaining relative segments so the containment check compares the real target
                // against data/.
                containerBucket = UploadFileExecutor.SanitizePath(containerBucket);
                filePath = UploadFileExecutor.SanitizePath(filePath);
                var baseDir = Path.Combine(AppContext.BaseDirectory, "data");
                var localPath = Path.GetFullPath(Path.Combine(baseDir, containerBucket, filePath));
                if (!UploadFileExecutor.IsContainedIn(localPath, baseDir))
                    return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "File path is outside the allowed storage directory.");
                // A missing file is reported as a failure rather than treated as already deleted.
                if (!File.Exists(localPath))
                    return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, $"File not found: {filePath}");

                File.Delete(localPath);

                return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
                {
                    deletedPath  = filePath,
                    fileName     = Path.GetFileName(filePath),
                    deleted      = true
                });
            }

            // Every non-local provider needs the access key, which is sent as a bearer token. An
            // unknown provider name passes this check and then throws in the switch below.
            if (string.IsNullOrWhiteSpace(accessKey))
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, $"Access key is required for {provider} storage.");

            var url = provider switch
            {
                "s3"    => UploadFileExecutor.Endpoint(node) is { } s3Endpoint
                               ? $"{s3Endpoint}/{containerBucket}/{Uri.EscapeDataString(filePath)}"
                               : $"https://{containerBucket}.s3.amazonaws.com/{Uri.EscapeDataString(filePath)}",
                "azure" => $"{accessKey.TrimEnd('/')}/{containerBucket}/{Uri.EscapeDataString(filePath)}",
                "gcs"   => $"{UploadFileExecutor.Endpoint(node) ?? "https://storage.googleapis.com"}/storage/v1/b/{containerBucket}/o/{Uri.EscapeDataString(filePath)}",
                _       => throw new NotSupportedException($"Unknown provider: {provider}")
            };

            var req = new HttpRequestMessage(HttpMethod.Delete, url);
            req.Headers.TryAddWithoutValidation("Authorization", $"Bearer {accessKey}");

            // Disposing the client leaves the shared handler alive. A timeout after 30 seconds
            // surfaces as an exception and lands in the catch below.
            using var http = new HttpClient(SharedHttpHandler.Instance, disposeHandler: false)
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
            var resp = await http.SendAsync(req, ct);

            if (!resp.IsSuccessStatusCode)
            {
                // The raw error body goes to FailHttp, while HttpUserMessage builds the shorter
                // text shown to the user.
                var error = await resp.Content.ReadAsStringAsync(ct);
                return FailHttp(node, resp.StatusCode, error,
                    HttpUserMessage(resp.StatusCode, "delete the file"));
            }

            // Unlike the local branch, the reported path here is prefixed with the bucket name.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                deletedPath  = $"{containerBucket}/{filePath}",
                fileName     = Path.GetFileName(filePath),
                deleted      = true
            });
        }
        catch (Exception ex)
        {
            // Catches the NotSupportedException for unknown providers as well as network and file
            // system errors.
            return FailUser(node,
                "Unable to delete the file. Check credentials, bucket, and object key.",
                ex, level: Microsoft.Extensions.Logging.LogLevel.Warning);
        }
    }
}
