/*
 * Turns text or HTML, given inline or read from a file, into a PDF written under the application's
 * data directory. Node settings come first; the resolved input only fills inputContent or
 * inputFile where the settings left them empty. A dry run returns fixed values before any file is
 * read or written. Inline content takes priority over a file path. The content is turned into
 * lines, either through GeneratePdfExecutor's HTML conversion or by splitting on newlines, and
 * those lines go to MinimalPdfWriter with the page dimensions for pageSize.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Pdf
{
    public sealed class ConvertToPdfExecutor : CapabilityExecutor
    {
        public override string ConnectorId => "pdf";
        public override string CapabilityId => "convertToPdf";

        public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
        {
            var s = node.Settings;
            // Missing settings fall back to the "generated-pdfs" directory and "A4" pages; empty
            // strings for the file name and inputs mean "not set" in the checks below.
            string outputDir = s.GetValueOrDefault("outputDirectory")?.ToString() ?? "generated-pdfs";
            string outputFile = s.GetValueOrDefault("outputFileName")?.ToString() ?? "";
            string inputFile = s.GetValueOrDefault("inputFile")?.ToString() ?? "";
            string inputContent = s.GetValueOrDefault("inputContent")?.ToString() ?? "";
            string pageSize = s.GetValueOrDefault("pageSize")?.ToString() ?? "A4";

            // resolve input binding
            var brInput = ResolveInput(node, ctx);
            // Only a JsonElement input is consulted. An object may supply "content" and
            // "filePath", while a bare string is taken as the content itself. Each one only fills
            // a value that is still empty, so settings win.
            if (brInput is JsonElement jInput)
            {
                if (jInput.ValueKind == JsonValueKind.Object)
                {
                    if (string.IsNullOrEmpty(inputContent) && jInput.TryGetProperty("content", out var c))
                        inputContent = c.GetString() ?? inputContent;
                    if (string.IsNullOrEmpty(inputFile) && jInput.TryGetProperty("filePath", out var p))
                        inputFile = p.GetString() ?? inputFile;
                }
                else if (jInput.ValueKind == JsonValueKind.String && string.IsNullOrEmpty(inputContent))
                {
                    inputContent = jInput.GetString() ?? "";
                }
            }

            // The dry-run path joins the unsanitized outputDir with a fixed name, and nothing is
            // created on disk.
            if (ctx.ExecutionMode == ExecutionMode.DryRun)
                return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
                {
                    filePath = Path.Combine(outputDir, "converted.pdf"),
                    fileName = "converted.pdf",
                    lineCount = 10,
                    isDryRun = true,
                    pdfGenerated = true
                });

            // read from file if provided
            if (string.IsNullOrEmpty(inputContent) && !string.IsNullOrEmpty(inputFile))
            {
                // The file is read only when no inline content exists. A rooted path is used as
                // given, and a relative one such as "in/notes.txt" resolves to
                // BaseDirectory/data/in/notes.txt.
                inputFile = GeneratePdfExecutor.SanitizePath(inputFile);
                var fullInput = Path.IsPathRooted(inputFile) ? inputFile : Path.Combine(AppContext.BaseDirectory, "data", inputFile);
                if (!File.Exists(fullInput))
                    return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, $"Input file not found: {inputFile}");
                inputContent = await File.ReadAllTextAsync(fullInput, ct);
            }

            // This check runs after the file read, so an empty or whitespace-only file fails the
            // same way as missing inline content.
            if (string.IsNullOrWhiteSpace(inputContent))
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Input content is required. Provide either a file path or inline content.");

            // The HTML test only needs some '<' and some '>' anywhere, so "a < b > c" also takes
            // the HTML path. Plain text is split on '\n' alone, so CRLF input keeps '\r' at the
            // end of each line.
            try
            {
                // strip HTML tags if content looks like HTML
                var lines = inputContent.Contains('<') && inputContent.Contains('>')
                    ? GeneratePdfExecutor.HtmlToTextLines(inputContent)
                    : inputContent.Split('\n').ToList();

                // Unlike the input path, the output directory is always combined under
                // BaseDirectory/data.
                outputDir = GeneratePdfExecutor.SanitizePath(outputDir);
                var outDir = Path.Combine(AppContext.BaseDirectory, "data", outputDir);
                Directory.CreateDirectory(outDir);

                // The default name uses the input's base name plus a UTC timestamp to the second.
                // For example, inputFile "in/q1.txt" becomes "q1-yyyyMMdd-HHmmss.pdf". An existing
                // file with the same name is overwritten by WriteAllBytesAsync.
                if (string.IsNullOrEmpty(outputFile))
                {
                    var baseName = !string.IsNullOrEmpty(inputFile)
                        ? Path.GetFileNameWithoutExtension(inputFile)
                        : "converted";
                    outputFile = $"{baseName}-{DateTime.UtcNow:yyyyMMdd-HHmmss}.pdf";
                }
                string fileName = GeneratePdfExecutor.SanitizeFileName(outputFile);

                var fullPath = Path.Combine(outDir, fileName);
                var (pw, ph) = GeneratePdfExecutor.GetPageDimensions(pageSize);
                var pdfBytes = MinimalPdfWriter.Generate(lines, "", "", "", pw, ph, 15);
                await File.WriteAllBytesAsync(fullPath, pdfBytes, ct);

                // Size is rounded to one decimal in KiB, for example 2560 bytes gives 2.5.
                return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
                {
                    filePath = fullPath,
                    fileName,
                    fileSizeKb = Math.Round(pdfBytes.Length / 1024.0, 1),
                    pdfGenerated = true
                });
            }
            catch (Exception ex)
            {
                // Only failures from this block reach FailUser. The missing-file and empty-content
                // cases above return their own messages.
                return FailUser(node, "Unable to convert the document to PDF. Check the input file and conversion settings.", ex, LogLevel.Warning);
            }
        }
    }
}
