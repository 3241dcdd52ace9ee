/*
 * Writes text to a file as a workflow step. The path and content settings are resolved against the
 * step input and global variables, and empty content falls back to the input itself. The parent
 * folder is created before the simulate check, so a simulated run can still create folders but
 * writes no file and reports zero bytes.
 */
using Microsoft.Extensions.Logging;
using Dalsavik.Connector.FileSystem;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.FileSystem;

public sealed class WriteFileExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "filesystem";
    public override string CapabilityId => "writeFile";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance? device,
        ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;

        // Resolve path first so we can log it
        var input = ResolveInput(node, ctx);
        var path  = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("path")?.ToString(), input, ctx, ct);
        Logger.LogDebug("[filesystem.writeFile] Entry — node='{NodeId}' path='{Path}'", node.NodeId, path);

        if (string.IsNullOrWhiteSpace(path))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "File path is required.");

        var content = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("content")?.ToString(), input, ctx, ct);
        // The input is used only when the resolved content is empty. A string input is written as
        // is, and any other object is written as its JSON serialization; for example, an input
        // with a = 1 writes {"a":1}.
        if (string.IsNullOrEmpty(content) && input is not null)
        {
            content = input is string str ? str : System.Text.Json.JsonSerializer.Serialize(input);
        }
        content ??= string.Empty;
        var enc     = FileEncodings.Get(s.GetValueOrDefault("encoding")?.ToString());
        // Only the exact string "true" enables append. A boolean setting stringifies as "True" and
        // leaves append off.
        var append  = s.GetValueOrDefault("append")?.ToString() == "true";

        var dir = Path.GetDirectoryName(path);
        // A bare file name has no directory part, so this step is skipped.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        if (ctx.ExecutionMode == ExecutionMode.Simulate)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                path           = path,
                bytesWritten   = 0,
                appended       = append,
                simulated      = true
            });
        }

        if (append)
            await File.AppendAllTextAsync(path, content, enc, ct);
        else
            await File.WriteAllTextAsync(path, content, enc, ct);

        // bytesWritten is computed from the content and encoding, not read back from the file. For
        // example, "héllo" in UTF-8 counts 6 bytes, and the count leaves out any preamble.
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
        {
            path          = path,
            bytesWritten  = enc.GetByteCount(content),
            appended      = append
        });
    }
}
