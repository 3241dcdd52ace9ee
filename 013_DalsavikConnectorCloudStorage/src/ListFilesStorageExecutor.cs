/*
 * Lists files in one folder of local storage for the listFiles capability, returning each file's
 * name, bucket-relative path, size and last write time. ExecuteAsync reads the directory, pattern
 * and result limit from settings and lets an object input supply the directory. It returns two
 * fixed sample entries in test mode and rejects every provider other than local. The scan stays
 * inside the application's data directory through UploadFileExecutor's path helpers. Nothing is
 * awaited, so each outcome is wrapped with Task.FromResult.
 */
using System.Net.Http;
using System.Text.Json;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.CloudStorage;

/// <summary>
/// Lists files in a storage location matching optional criteria.
/// Only local filesystem storage is currently supported.
/// </summary>
public sealed class ListFilesStorageExecutor : CapabilityExecutor
{
    public override string ConnectorId => "cloudStorage";
    public override string CapabilityId => "listFiles";

    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var settings = node.Settings;
        var provider = settings.GetValueOrDefault("storageProvider")?.ToString() ?? "local";
        var containerBucket = settings.GetValueOrDefault("basePath")?.ToString() ?? "storage";
        var directory = settings.GetValueOrDefault("directory")?.ToString() ?? "";
        var pattern = settings.GetValueOrDefault("pattern")?.ToString() ?? "*";
        // A missing or non-numeric maxResults becomes 100. Zero or a negative number passes
        // through and makes Take return no files.
        var maxResults = int.TryParse(settings.GetValueOrDefault("maxResults")?.ToString(), out var mr) ? mr : 100;

        var input = ResolveInput(node, ctx);
        if (input is JsonElement elem)
        {
            if (elem.ValueKind == JsonValueKind.Object)
            {
                // The input's directory is used only when the directory setting is empty.
                if (string.IsNullOrEmpty(directory) && elem.TryGetProperty("directory", out var dp))
                    directory = dp.GetString() ?? directory;
            }
        }

        // The sample's dates are computed from the current UTC time, and the sample ignores
        // pattern and maxResults.
        if (ctx.ExecutionMode == ExecutionMode.Test)
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                files      = new[] {
                    new { fileName = "report.pdf", path = "reports/report.pdf", fileSizeKb = 150.0, lastModified = DateTime.UtcNow.AddDays(-1).ToString("o") },
                    new { fileName = "data.csv",   path = "reports/data.csv",   fileSizeKb = 45.0,   lastModified = DateTime.UtcNow.AddDays(-2).ToString("o") }
                },
                count      = 2,
                directory  = directory,
                listed     = true,
                isSample   = true
            }));

        // This check comes after the test-mode return, so sample runs succeed for any provider.
        if (provider != "local")
        {
            return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "List files is currently supported only for local storage. Cloud listing requires additional API configuration."));
        }

        try
        {
            containerBucket = UploadFileExecutor.SanitizePath(containerBucket);
            directory = UploadFileExecutor.SanitizePath(directory);
            var baseDir = Path.Combine(AppContext.BaseDirectory, "data");
            // An empty directory resolves to the bucket folder itself, data/<basePath>.
            var scanDir = Path.GetFullPath(Path.Combine(baseDir, containerBucket, directory));
            if (!UploadFileExecutor.IsContainedIn(scanDir, baseDir))
                return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Directory path is outside the allowed storage directory."));

            // A folder that does not exist yields a successful empty listing, not a failure.
            if (!Directory.Exists(scanDir))
            {
                return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
                {
                    files      = Array.Empty<object>(),
                    count      = 0,
                    directory  = directory,
                    listed     = true
                }));
            }

            // The default of "*" covers only a missing key; an explicit empty pattern is turned
            // back into "*" here so every file matches.
            if (string.IsNullOrEmpty(pattern)) pattern = "*";

            // Only files directly in the folder are listed. Take keeps the first maxResults in
            // whatever order GetFiles returns, and the code applies no sort.
            var files = Directory.GetFiles(scanDir, pattern, SearchOption.TopDirectoryOnly)
                .Take(maxResults)
                .Select(f =>
                {
                    var info = new FileInfo(f);
                    // Path is relative to the bucket folder and uses forward slashes, so
                    // data/storage/reports/a.pdf becomes reports/a.pdf on any platform.
                    // lastModified is UTC in the round-trip "o" format.
                    return new
                    {
                        fileName  = info.Name,
                        path      = Path.GetRelativePath(Path.Combine(AppContext.BaseDirectory, "data", containerBucket), f).Replace('\\', '/'),
                        fileSizeKb = Math.Round(info.Length / 1024.0, 1),
                        lastModified = info.LastWriteTimeUtc.ToString("o")
                    };
                })
                .ToArray();

            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                files      = files,
                count      = files.Length,
                directory  = directory,
                listed     = true
            }));
        }
        catch (Exception ex)
        {
            // Errors from the scan or from reading file info become a user-facing failure logged
            // at Warning level.
            return Task.FromResult(FailUser(node,
                "Unable to list files. Check credentials and bucket configuration.",
                ex, level: Microsoft.Extensions.Logging.LogLevel.Warning));
        }
    }
}
