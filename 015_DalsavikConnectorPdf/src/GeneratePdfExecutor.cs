using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Pdf;

/// <summary>
/// pdf.generatePdf: writes HTML or plain text content (from settings or the pipeline) to a PDF under
/// the data directory. Also holds the path, file-name, HTML and page-size helpers the other PDF
/// steps share.
/// </summary>
public sealed class GeneratePdfExecutor : CapabilityExecutor
{
    public override string ConnectorId => "pdf";
    public override string CapabilityId => "generatePdf";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var input = ResolveInput(node, ctx);
        var outputDir = s.GetValueOrDefault("outputDirectory")?.ToString() ?? "generated-pdfs";
        var outputFile = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("outputFileName")?.ToString(), input, ctx, ct) ?? "";
        var content = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("content")?.ToString(), input, ctx, ct) ?? "";
        var contentType = s.GetValueOrDefault("contentType")?.ToString() ?? "html";
        var title = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("title")?.ToString(), input, ctx, ct) ?? "";
        var pageSize = s.GetValueOrDefault("pageSize")?.ToString() ?? "A4";
        var headerText = s.GetValueOrDefault("headerText")?.ToString() ?? "";
        var footerText = s.GetValueOrDefault("footerText")?.ToString() ?? "Page {{pageNumber}} of {{totalPages}}";
        var marginMm = int.TryParse(s.GetValueOrDefault("marginMm")?.ToString(), out var m) && m >= 0 ? m : 15;

        // Content left empty in the settings comes from the pipeline: a string, or a "content" field.
        if (string.IsNullOrWhiteSpace(content) && input is not null)
        {
            if (input is string str) content = str;
            else
            {
                using var doc = JsonDocument.Parse(JsonSerializer.Serialize(input));
                if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("content", out var c) && c.ValueKind == JsonValueKind.String)
                    content = c.GetString() ?? "";
            }
        }

        if (string.IsNullOrWhiteSpace(content))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Content is required. Provide HTML or text in the settings or from the previous step.");

        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                filePath = Path.Combine(outputDir, "generated.pdf"), fileName = "generated.pdf", pageCount = 1, ok = true, isDryRun = true
            });

        try
        {
            var lines = contentType == "text" ? content.Replace("\r\n", "\n").Split('\n').ToList() : HtmlToTextLines(content);
            var dir = Path.Combine(AppContext.BaseDirectory, "data", SanitizePath(outputDir));
            Directory.CreateDirectory(dir);
            if (string.IsNullOrWhiteSpace(outputFile)) outputFile = $"document-{DateTime.UtcNow:yyyyMMdd-HHmmss}.pdf";
            var fileName = SanitizeFileName(outputFile);
            var fullPath = Path.Combine(dir, fileName);

            var (pw, ph) = GetPageDimensions(pageSize);
            var pdf = MinimalPdfWriter.Generate(lines, title, headerText, footerText, pw, ph, marginMm);
            await File.WriteAllBytesAsync(fullPath, pdf, ct);

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                filePath = fullPath, fileName, fileSizeKb = Math.Round(pdf.Length / 1024.0, 1),
                pageCount = MinimalPdfWriter.CountPages(pdf), ok = true
            });
        }
        catch (Exception ex)
        {
            return FailUser(node, "Unable to generate the PDF. Check the content and output settings.", ex, LogLevel.Warning);
        }
    }

    /// <summary>Normalises separators and drops "." and ".." segments; a rooted path stays rooted.</summary>
    public static string SanitizePath(string path)
    {
        var p = path.Trim().Replace('\\', '/');
        var rooted = p.StartsWith('/');
        var parts = p.Split('/', StringSplitOptions.RemoveEmptyEntries).Where(x => x is not "." and not "..");
        var joined = string.Join(Path.DirectorySeparatorChar, parts);
        return rooted ? Path.DirectorySeparatorChar + joined : joined;
    }

    /// <summary>The bare file name, invalid characters replaced by '_', with a .pdf extension.</summary>
    public static string SanitizeFileName(string fileName)
    {
        var name = Path.GetFileName(fileName.Trim().Replace('\\', '/'));
        name = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c is ':' or '*' or '?' or '"' or '<' or '>' or '|' ? '_' : c).ToArray());
        if (string.IsNullOrWhiteSpace(name) || name.Trim('.', '_').Length == 0) name = "document";
        return name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? name : name + ".pdf";
    }

    /// <summary>
    /// Text lines of an HTML fragment: block ends and &lt;br&gt; break lines, list items get a
    /// bullet, table cells are separated by " | ", tags are dropped and entities decoded.
    /// </summary>
    public static List<string> HtmlToTextLines(string html)
    {
        var t = Regex.Replace(html, @"<(script|style)\b.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        t = Regex.Replace(t, @"\s*\n\s*", " ");
        t = Regex.Replace(t, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
        t = Regex.Replace(t, @"<li\b[^>]*>", "\n• ", RegexOptions.IgnoreCase);
        t = Regex.Replace(t, @"</t[dh]>\s*(?=<t[dh])", " | ", RegexOptions.IgnoreCase);
        t = Regex.Replace(t, @"</?(p|div|h[1-6]|tr|table|ul|ol|li|section|article|header|footer)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
        t = WebUtility.HtmlDecode(Regex.Replace(t, "<[^>]+>", ""));
        var lines = t.Split('\n').Select(l => Regex.Replace(l, @"[ \t]+", " ").Trim()).ToList();
        // Runs of blank lines collapse to one; leading and trailing blanks go.
        var result = new List<string>();
        foreach (var l in lines)
            if (l.Length > 0 || (result.Count > 0 && result[^1].Length > 0)) result.Add(l);
        while (result.Count > 0 && result[^1].Length == 0) result.RemoveAt(result.Count - 1);
        return result;
    }

    /// <summary>Page size in points (1/72 in); unknown names give A4.</summary>
    public static (float Width, float Height) GetPageDimensions(string pageSize) => pageSize.Trim().ToUpperInvariant() switch
    {
        "LETTER" => (612f, 792f),
        "LEGAL" => (612f, 1008f),
        "A3" => (842f, 1191f),
        "A5" => (420f, 595f),
        _ => (595f, 842f),
    };
}
