/*
 * Decodes base64 .xlsx content and writes it to the node's filePath, creating any missing folders
 * first. The content comes from the content setting or, failing that, from pipeline input through
 * ResolveFileContent. The path and content are checked before the dry-run test, so a dry run still
 * fails when either is missing, but it never decodes or writes anything. A dry run echoes the path
 * as entered, while a real write returns the resolved full path. Invalid base64 gets its own
 * failure message, and every other exception is routed through FailUser.
 */
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using ExecutionModeEnum = Dalsavik.Core.Engine.ExecutionMode;

namespace Dalsavik.Connector.Excel;

/// <summary>
/// Writes a base64-encoded .xlsx payload to a local file path. Settings: filePath, content (or pipeline input).
/// </summary>
public sealed class ExcelWriteFileExecutor : CapabilityExecutor
{
    public override string ConnectorId => "excel";
    public override string CapabilityId => "writeFile";

    public override async System.Threading.Tasks.Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        Dalsavik.Core.Engine.ExecutionContext ctx, System.Threading.CancellationToken ct)
    {
        var outputPath = node.Settings.GetValueOrDefault("filePath")?.ToString() ?? "";
        // The content is resolved before the path is validated, and both are checked before the
        // dry-run branch.
        var content = ResolveFileContent(node, ctx);
        if (string.IsNullOrWhiteSpace(outputPath))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Output File Path is required.");
        if (string.IsNullOrEmpty(content))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "No Excel content to write (set base64 Content or provide pipeline input with a content field).");

        if (ctx.ExecutionMode == ExecutionModeEnum.DryRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { ok = true, filePath = outputPath, dryRun = true });

        try
        {
            var fullPath = System.IO.Path.GetFullPath(outputPath);
            // CreateDirectory does nothing for folders that already exist, so this only adds
            // missing parent folders.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(fullPath)!);
            // Invalid base64 throws a FormatException here, which the first catch reports with a
            // specific message.
            var bytes = Convert.FromBase64String(content);
            // An existing file at this path is overwritten.
            await System.IO.File.WriteAllBytesAsync(fullPath, bytes, ct);
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { ok = true, filePath = fullPath });
        }
        catch (FormatException ex)
        {
            Logger.LogWarning(ex, "[excel.writeFile] Excel write base64 decode failed for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Content is not valid base64 for .xlsx output.");
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[excel.writeFile] Excel write failed for node '{NodeId}'.", node.NodeId);
            return FailUser(node,
                "Unable to write the Excel file. Check the file path, content, and permissions.",
                ex, LogLevel.Warning);
        }
    }

    /// <summary>
    /// The content setting wins when it is not empty. Otherwise the pipeline input is used: a
    /// string is taken as is, a dictionary yields its "content" entry, and any other object is
    /// serialized to JSON and its content property read. For example, the object new { ok = true,
    /// content = "abc" } yields "abc".
    /// </summary>
    private string? ResolveFileContent(NodeInstance node, Dalsavik.Core.Engine.ExecutionContext ctx)
    {
        var fromSettings = node.Settings.GetValueOrDefault("content")?.ToString();
        if (!string.IsNullOrEmpty(fromSettings)) return fromSettings;
        var input = ResolveInput(node, ctx);
        if (input is null) return null;
        if (input is string s) return s;
        if (input is System.Collections.IDictionary d && d.Contains("content")) return d["content"]?.ToString();
        // The generate steps output an object with a content field, which is not a dictionary.
        if (System.Text.Json.JsonSerializer.SerializeToElement(input) is { ValueKind: System.Text.Json.JsonValueKind.Object } el
            && el.TryGetProperty("content", out var contentEl)) return contentEl.ToString();
        // Any other input falls back to its string form, which the base64 decode then accepts or
        // rejects.
        return input.ToString();
    }
}
