/*
 * Writes text to a local file. The path comes from settings, and the text comes from
 * ResolveFileContent, which takes the content setting or extracts it from pipeline input such as a
 * generate step's result. Missing directories are created, and the file is written only outside
 * design-sample mode.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Microsoft.Extensions.Logging;
using System.Collections;

namespace Dalsavik.Connector.Csv;

/// <summary>csv.writeFile — write CSV text to a local file.</summary>
public sealed class CsvWriteFileExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "csv";
    public override string CapabilityId => "writeFile";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device,
        Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var filePath = node.Settings.GetValueOrDefault("filePath")?.ToString() ?? "";
        var content  = ResolveFileContent(node, ctx);

        if (string.IsNullOrWhiteSpace(filePath))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Output File Path is required.");
        if (string.IsNullOrEmpty(content))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "No CSV content to write (set Content or provide pipeline input with a content field).");

        // Sampling happens after both checks and reports the path as entered, not resolved,
        // without touching the disk.
        if (ctx.ExecutionMode == ExecutionMode.DesignSample)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { ok = true, filePath = filePath, sampleMode = true });

        try
        {
            var fullPath = Path.GetFullPath(filePath);
            // GetDirectoryName returns null for a root path, hence the check. CreateDirectory
            // creates any missing parents and does nothing when the directory already exists.
            var dir      = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            // An existing file at this path is replaced.
            await File.WriteAllTextAsync(fullPath, content, ct);

            // The result reports the resolved full path rather than the setting's value.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { ok = true, filePath = fullPath });
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[csv.writeFile] CSV write failed for node '{NodeId}'.", node.NodeId);
            return FailUser(node, @"Unable to write the CSV file. Check the file path and permissions.", ex);
        }
    }

    /// <summary>
    /// Settings content wins over pipeline input. A dictionary or object input (such as the generate
    /// output) supplies its "content" field; any other input falls back to ToString().
    /// </summary>
    private string? ResolveFileContent(NodeInstance node, Core.Engine.ExecutionContext ctx)
    {
        var fromSettings = node.Settings.GetValueOrDefault("content")?.ToString();
        if (!string.IsNullOrEmpty(fromSettings))
            return fromSettings;

        var input = ResolveInput(node, ctx);
        if (input is null) return null;
        if (input is string s) return s;
        // Dictionary<string, object> implements IDictionary, so such inputs match here. A content
        // key holding null returns null, and the caller then reports no content.
        if (input is IDictionary dict && dict.Contains("content"))
            return dict["content"]?.ToString();
        // The generate steps output an object with a content field, which is not a dictionary.
        if (System.Text.Json.JsonSerializer.SerializeToElement(input) is { ValueKind: System.Text.Json.JsonValueKind.Object } el
            && el.TryGetProperty("content", out var contentEl)) return contentEl.ToString();
        // Scalars and arrays fail the object check above and arrive here; a number 5 gives "5".
        return input.ToString();
    }
}
