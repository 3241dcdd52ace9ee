/*
 * Pulls the text out of a PDF whose path comes from the "filePath" setting or, when that is blank,
 * from the node's resolved input. That input may be a string or an object holding a path under one
 * of several property names. A dry run returns sample values after the path check but before any
 * disk access. A real run resolves the path, checks that the file exists and has a .pdf extension,
 * then hands the bytes to MinimalPdfWriter for the text and page count. Empty text, or the exact
 * "could not be extracted" marker, is reported as a failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Pdf
{
    public sealed class ExtractTextFromPdfExecutor : CapabilityExecutor
    {
        public override string ConnectorId => "pdf";
        public override string CapabilityId => "extractText";

        public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
        {
            var s = node.Settings;
            // The value is trimmed, so a whitespace-only setting counts as missing and lets the
            // input binding supply the path.
            string? filePath = s.GetValueOrDefault("filePath")?.ToString()?.Trim();

            var resolved = ResolveInput(node, ctx);
            // A string input is used verbatim as the path, without trimming.
            if (string.IsNullOrWhiteSpace(filePath) && resolved != null)
            {
                if (resolved is string rs)
                {
                    filePath = rs;
                }
                else
                {
                    try
                    {
                        // Other inputs are serialized and re-parsed so that any shape, whether a
                        // dictionary, an anonymous object or a JsonElement, can be probed the same
                        // way. The lookup order is "filePath", then "path", then "file", where
                        // "file" is either a string or an object with its own "path". Property
                        // names match case-sensitively.
                        var json = JsonSerializer.Serialize(resolved);
                        using var doc = JsonDocument.Parse(json);
                        var root = doc.RootElement;
                        // A non-object root, or a non-string value passed to GetString, throws
                        // InvalidOperationException, which the catch below absorbs.
                        if (root.TryGetProperty("filePath", out var fp))
                            filePath = fp.GetString();
                        else if (root.TryGetProperty("path", out var p))
                            filePath = p.GetString();
                        else if (root.TryGetProperty("file", out var f))
                        {
                            if (f.ValueKind == JsonValueKind.String)
                                filePath = f.GetString();
                            else if (f.TryGetProperty("path", out var innerPath))
                                filePath = innerPath.GetString();
                        }
                    }
                    catch (Exception jex) when (jex is JsonException || jex is InvalidOperationException)
                    {
                        // The failure is only logged at Debug level. filePath stays blank, so the
                        // step then fails with the path-required message.
                        Logger.LogDebug(jex, "[pdf.extractText] Input JSON parse failed for node '{Id}'.", node.NodeId);
                        // not JSON or unexpected shape — leave filePath unchanged.
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(filePath))
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "PDF file path is required. Provide a file path or pass one from the pipeline.");

            if (ctx.ExecutionMode == ExecutionMode.DryRun)
                return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
                {
                    extractedText = "Sample extracted PDF text for dry-run.",
                    filePath,
                    fileName = Path.GetFileName(filePath),
                    sourceFile = filePath,
                    path = filePath,
                    pageCount = 1,
                    characterCount = 35,
                    isDryRun = true,
                    textExtracted = true
                });

            try
            {
                // Rooted paths are kept as they are, and relative ones resolve under
                // BaseDirectory/data.
                var sanitized = GeneratePdfExecutor.SanitizePath(filePath);
                string fullPath = Path.IsPathRooted(sanitized)
                    ? sanitized
                    : Path.Combine(AppContext.BaseDirectory, "data", sanitized);

                if (!File.Exists(fullPath))
                    return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, $"PDF file not found: {filePath}");

                // The extension comparison ignores case, so "scan.PDF" passes. The file contents
                // are not inspected here.
                if (!string.Equals(Path.GetExtension(fullPath), ".pdf", StringComparison.OrdinalIgnoreCase))
                    return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "The file is not a PDF. Use Vision OCR for image documents.");

                var pdfBytes = await File.ReadAllBytesAsync(fullPath, ct);
                var text = MinimalPdfWriter.ExtractTextFromPdf(pdfBytes);
                var pageCount = MinimalPdfWriter.CountPages(pdfBytes);

                // The marker string is compared ordinally and treated the same as empty text, so a
                // PDF without a text layer fails instead of returning the marker as if it were
                // content.
                if (string.IsNullOrWhiteSpace(text) || text.Equals("[PDF content could not be extracted as text]", StringComparison.Ordinal))
                    return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "No text could be extracted from this PDF. It may be scanned — try Vision OCR instead.");

                // All three path fields carry the resolved full path rather than the raw input.
                // characterCount is the string length in UTF-16 code units.
                return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
                {
                    extractedText = text,
                    filePath = fullPath,
                    fileName = Path.GetFileName(fullPath),
                    sourceFile = fullPath,
                    path = fullPath,
                    pageCount,
                    characterCount = text.Length,
                    textExtracted = true
                });
            }
            catch (Exception ex)
            {
                // The warning here records the path, and FailUser then receives the same exception
                // for the user-facing failure.
                Logger.LogWarning(ex, "[pdf.extractText] Failed for node '{NodeId}' path='{Path}'", node.NodeId, filePath);
                return FailUser(node, "Unable to extract text from the PDF. Check the file path and that the PDF has a text layer.", ex, LogLevel.Warning);
            }
        }
    }
}
