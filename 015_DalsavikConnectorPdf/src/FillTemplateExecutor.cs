/*
 * Fills {{key}} placeholders in a template with values from a JSON object and writes the result as
 * a PDF under the application's data directory. The JSON comes from the "data" setting or, while
 * that is still the default "{}", from the node's input binding. The template is taken inline or
 * read from a file, and a dry run returns fixed values before either is touched. After
 * substitution, the text always goes through GeneratePdfExecutor's HTML-to-lines conversion before
 * MinimalPdfWriter renders it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Pdf
{
    public sealed class FillTemplateExecutor : CapabilityExecutor
    {
        public override string ConnectorId => "pdf";
        public override string CapabilityId => "fillTemplate";

        public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
        {
            var s = node.Settings;
            string outputDir = s.GetValueOrDefault("outputDirectory")?.ToString() ?? "generated-pdfs";
            string outputFile = s.GetValueOrDefault("outputFileName")?.ToString() ?? "";
            string templatePath = s.GetValueOrDefault("templatePath")?.ToString() ?? "";
            string templateContent = s.GetValueOrDefault("templateContent")?.ToString() ?? "";
            // The "{}" default also serves as the "no data given" marker. Only the exact string
            // "{}" lets the input binding replace it, so "{ }" counts as set.
            string data = s.GetValueOrDefault("data")?.ToString() ?? "{}";
            string pageSize = s.GetValueOrDefault("pageSize")?.ToString() ?? "A4";

            // resolve data from input binding
            var br = ResolveInput(node, ctx);
            // With object input, a "data" property's raw JSON is used, otherwise the whole object.
            // For example, {"data":{"id":7}} yields {"id":7}, and {"id":7} is used as it stands.
            // Non-object input is ignored.
            if (br is JsonElement jel && jel.ValueKind == JsonValueKind.Object)
            {
                if (data == "{}" && jel.TryGetProperty("data", out var d))
                    data = d.GetRawText();
                else if (data == "{}")
                    data = jel.GetRawText();
            }

            if (ctx.ExecutionMode == ExecutionMode.DryRun)
                return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
                {
                    filePath = Path.Combine(outputDir, "filled-template.pdf"),
                    fileName = "filled-template.pdf",
                    pageCount = 15,
                    placeholdersFilled = 3,
                    isDryRun = true,
                    pdfGenerated = true
                });

            // load template from file if content not provided
            if (string.IsNullOrEmpty(templateContent) && !string.IsNullOrEmpty(templatePath))
            {
                // A rooted template path is used as given, and a relative one resolves under
                // BaseDirectory/data.
                templatePath = GeneratePdfExecutor.SanitizePath(templatePath);
                var fullTemplate = Path.IsPathRooted(templatePath) ? templatePath : Path.Combine(AppContext.BaseDirectory, "data", templatePath);
                if (!File.Exists(fullTemplate))
                    return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, $"Template file not found: {templatePath}");
                templateContent = await File.ReadAllTextAsync(fullTemplate, ct);
            }

            if (string.IsNullOrWhiteSpace(templateContent))
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Template content is required. Provide either a template file path or inline template content.");

            try
            {
                // replace placeholders like {{key}} with data values
                int replaced = 0;
                // Parsing happens inside the try block, so malformed JSON, or a root that is not
                // an object (EnumerateObject throws), ends in the FailUser message.
                using var doc = JsonDocument.Parse(data);
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    // Doubled braces in the interpolated string produce literal braces, so key
                    // "id" becomes "{{id}}".
                    var placeholder = $"{{{{{prop.Name}}}}}";
                    // Strings are inserted without quotes. Other kinds use their raw JSON text,
                    // for example 7 gives "7", true gives "true", null gives "null", and a nested
                    // object gives its JSON.
                    var value = prop.Value.ValueKind == JsonValueKind.String
                        ? prop.Value.GetString() ?? ""
                        : prop.Value.GetRawText();
                    // Matching ignores case, so "{{ID}}" is filled by key "id". The count rises
                    // once per key found, not per occurrence: two "{{id}}" in a template count as
                    // 1. Keys apply in order, so a value that contains a later key's placeholder
                    // is also replaced.
                    if (templateContent.Contains(placeholder, StringComparison.OrdinalIgnoreCase))
                    {
                        templateContent = templateContent.Replace(placeholder, value, StringComparison.OrdinalIgnoreCase);
                        replaced++;
                    }
                }

                // The output directory is always placed under BaseDirectory/data, even when the
                // template path was rooted.
                outputDir = GeneratePdfExecutor.SanitizePath(outputDir);
                var outDir = Path.Combine(AppContext.BaseDirectory, "data", outputDir);
                Directory.CreateDirectory(outDir);

                // The default name is "filled-" plus a UTC timestamp to the second. A second run
                // within the same second overwrites the first file.
                if (string.IsNullOrEmpty(outputFile))
                    outputFile = $"filled-{DateTime.UtcNow:yyyyMMdd-HHmmss}.pdf";
                string fileName = GeneratePdfExecutor.SanitizeFileName(outputFile);

                var fullPath = Path.Combine(outDir, fileName);
                // Unlike the convert step, the filled text is always passed through the HTML
                // conversion, whether or not it contains markup.
                var lines = GeneratePdfExecutor.HtmlToTextLines(templateContent);
                var (pw, ph) = GeneratePdfExecutor.GetPageDimensions(pageSize);
                var pdfBytes = MinimalPdfWriter.Generate(lines, "", "", "", pw, ph, 15);
                await File.WriteAllBytesAsync(fullPath, pdfBytes, ct);

                return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
                {
                    filePath = fullPath,
                    fileName,
                    fileSizeKb = Math.Round(pdfBytes.Length / 1024.0, 1),
                    placeholdersFilled = replaced,
                    pdfGenerated = true
                });
            }
            catch (Exception ex)
            {
                // Only failures from this block, including bad data JSON, reach this message. A
                // missing template or empty content returns its own message.
                return FailUser(node, "Unable to fill the PDF template. Check the template file and placeholder data.", ex, LogLevel.Warning);
            }
        }
    }
}
