/*
 * Merges PDF files by reading each input, extracting its text with MinimalPdfWriter and writing
 * one new PDF built from those text lines, rather than by copying pages. The file list comes from
 * the inputFiles setting, or, only when that is empty, from pipeline input given as an object or
 * an array. Simulated runs return fixed sample values before any input check. Real runs resolve
 * paths under the data folder beside the application, stop at the first missing file, and report
 * the written file's size, estimated pages and file count.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Pdf;

/// <summary>
/// Merges multiple PDF files into a single document.
/// Inputs can come as a comma-separated list from settings or from the pipeline.
/// </summary>
public sealed class MergePdfsExecutor : CapabilityExecutor
{
    public override string ConnectorId => "pdf";
    public override string CapabilityId => "mergePdfs";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExContext ctx, CancellationToken ct)
    {
        var settings = node.Settings;
        // Falls back to the same folder name that the connector's outputDirectory setting offers
        // as its default; an empty outputFileName is replaced by a timestamped name further down.
        var outputDir = settings.GetValueOrDefault("outputDirectory")?.ToString() ?? "generated-pdfs";
        var outputFile = settings.GetValueOrDefault("outputFileName")?.ToString() ?? "";
        var inputFiles = settings.GetValueOrDefault("inputFiles")?.ToString() ?? "";

        var input = ResolveInput(node, ctx);
        // Pipeline input is read only when it is a JsonElement; any other input type leaves the
        // settings value untouched.
        if (input is JsonElement ie)
        {
            if (ie.ValueKind == JsonValueKind.Object)
            {
                // An object input contributes its inputFiles string only when the setting was
                // empty, so a configured list always wins.
                if (string.IsNullOrEmpty(inputFiles) && ie.TryGetProperty("inputFiles", out var fileList))
                    inputFiles = fileList.GetString() ?? inputFiles;
            }
            else if (ie.ValueKind == JsonValueKind.Array)
            {
                var files = new List<string>();
                foreach (var item in ie.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String) files.Add(item.GetString()!);
                    else if (item.TryGetProperty("filePath", out var fp)) files.Add(fp.GetString()!);
                }
                // Joining with commas sends array input through the same split as the setting:
                // ["a.pdf", {"filePath":"b.pdf"}] becomes "a.pdf, b.pdf".
                if (files.Count > 0 && string.IsNullOrEmpty(inputFiles))
                    inputFiles = string.Join(", ", files);
            }
        }

        // Simulation succeeds even with no inputs because this return comes before the
        // required-input check; its keys mirror the real result plus simulated.
        if (ctx.ExecutionMode == ExecutionMode.Simulated)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                filePath = Path.Combine(outputDir, "merged.pdf"),
                fileName = "merged.pdf",
                fileSizeKb = 50,
                totalPages = 5,
                filesCount = 3,
                ok = true,
                simulated = true
            });

        if (string.IsNullOrWhiteSpace(inputFiles))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Input files are required. Provide comma-separated PDF file paths.");

        try
        {
            // The two options together drop blank entries and trim the rest, so "a.pdf, , b.pdf"
            // yields two paths.
            var filePaths = inputFiles.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var dataDir = Path.Combine(AppContext.BaseDirectory, "data");
            var pdfBuffers = new List<byte[]>();

            foreach (var fp in filePaths)
            {
                var sanitized = GeneratePdfExecutor.SanitizePath(fp);
                // Rooted paths are kept as they are; relative ones resolve under the data folder.
                var fullPath = Path.IsPathRooted(sanitized) ? sanitized : Path.Combine(dataDir, sanitized);
                // The first missing file ends the step with the unsanitized path in the message,
                // before anything is written.
                if (!File.Exists(fullPath))
                    return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, $"PDF file not found: {fp}");

                pdfBuffers.Add(await File.ReadAllBytesAsync(fullPath, ct));
            }

            var allLines = new List<string>();
            allLines.Add($"[Merged Document — {filePaths.Length} files]");
            allLines.Add("");

            // pdfBuffers lines up with filePaths by index because each path added exactly one
            // buffer, in order.
            for (var i = 0; i < filePaths.Length; i++)
            {
                allLines.Add($"--- File {i + 1}: {Path.GetFileName(filePaths[i])} ---");
                allLines.Add("");
                var text = MinimalPdfWriter.ExtractTextFromPdf(pdfBuffers[i]);
                allLines.AddRange(text.Split('\n'));
                allLines.Add("");
            }

            outputDir = GeneratePdfExecutor.SanitizePath(outputDir);
            var fullOutputDir = Path.Combine(dataDir, outputDir);
            Directory.CreateDirectory(fullOutputDir);

            if (string.IsNullOrEmpty(outputFile))
                outputFile = $"merged-{DateTime.UtcNow:yyyyMMdd-HHmmss}.pdf";
            outputFile = GeneratePdfExecutor.SanitizeFileName(outputFile);

            var outputPath = Path.Combine(fullOutputDir, outputFile);
            // 595 by 842 points is the A4 page size; the same height and last argument go to
            // EstimatePageCount so the reported count follows the same layout values.
            var pdf = MinimalPdfWriter.Generate(allLines, "Merged Document", "", "", 595f, 842f, 15);
            await File.WriteAllBytesAsync(outputPath, pdf, ct);

            var pageCount = MinimalPdfWriter.EstimatePageCount(allLines, 842f, 15);

            // Size is reported in KiB to one decimal: 51,300 bytes gives 50.1.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                filePath = outputPath, fileName = outputFile,
                fileSizeKb = Math.Round(pdf.Length / 1024.0, 1),
                totalPages = pageCount, filesCount = filePaths.Length, ok = true
            });
        }
        catch (Exception ex)
        {
            // Any exception from reading, extraction or writing becomes this generic user-facing
            // failure, logged at warning level with the exception passed along.
            return FailUser(node, "Unable to merge PDF files. Check the input files and output path.", ex,
                LogLevel.Warning, null);
        }
    }
}
