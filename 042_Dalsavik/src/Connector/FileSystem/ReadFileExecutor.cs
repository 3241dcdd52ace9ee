using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.FileSystem;

/// <summary>
/// Reads a text file. When path names a folder, the newest file in it that matches filter is read.
/// </summary>
public sealed class ReadFileExecutor : CapabilityExecutor
{
    public override string ConnectorId => "filesystem";
    public override string CapabilityId => "readFile";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance? device,
        ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var input = ResolveInput(node, ctx);
        var path = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("path")?.ToString(), input, ctx, ct);
        if (string.IsNullOrWhiteSpace(path))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "File path is required.");

        if (Directory.Exists(path))
        {
            var filter = s.GetValueOrDefault("filter")?.ToString();
            var newest = new DirectoryInfo(path).GetFiles(string.IsNullOrWhiteSpace(filter) ? "*.*" : filter)
                .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
            if (newest is null)
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, $"No file matching '{filter}' in '{path}'.");
            path = newest.FullName;
        }

        if (!File.Exists(path))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, $"File not found: {path}");

        var content = await File.ReadAllTextAsync(path, FileEncodings.Get(s.GetValueOrDefault("encoding")?.ToString()), ct);
        var info = new FileInfo(path);
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
        {
            path = info.FullName,
            fileName = info.Name,
            content,
            size = info.Length,
            lastModified = info.LastWriteTimeUtc
        });
    }
}
