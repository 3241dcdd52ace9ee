using System.IO.Compression;
using System.Security;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.Business.Spreadsheet;

/// <summary>
/// Executes <c>spreadsheet.writeSpreadsheet</c>: writes a JSON array of objects to a CSV or
/// Excel (.xlsx) file, replacing the file. Data comes from the <c>data</c> setting or the pipeline.
/// </summary>
public sealed class WriteSpreadsheetExecutor : CapabilityExecutor
{
    public override string ConnectorId => "spreadsheet";
    public override string CapabilityId => "writeSpreadsheet";

    public override Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var settings = node.Settings;
        var filePath = settings.GetValueOrDefault("filePath")?.ToString() ?? "";
        var fileFormat = settings.GetValueOrDefault("fileFormat")?.ToString() ?? "auto";
        var sheetName = settings.GetValueOrDefault("sheetName")?.ToString() is { Length: > 0 } sn ? sn : "Sheet1";
        var includeHeaders = settings.GetValueOrDefault("includeHeaders")?.ToString() != "false";
        var data = settings.GetValueOrDefault("data")?.ToString() ?? "";

        var input = ResolveInput(node, ctx);
        if (string.IsNullOrWhiteSpace(data) && input != null)
            data = input is JsonElement je ? je.GetRawText() : JsonSerializer.Serialize(input);

        if (string.IsNullOrWhiteSpace(filePath))
            return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "File path is required."));
        if (string.IsNullOrWhiteSpace(data))
            return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Data is required (JSON array, from settings or pipeline)."));

        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { filePath, rowsWritten = 0, ok = true, dryRun = true }));

        try
        {
            using var doc = JsonDocument.Parse(data);
            var root = doc.RootElement;
            // A single object is written as one row; anything else but an array is rejected.
            var items = root.ValueKind == JsonValueKind.Array ? root.EnumerateArray().ToList()
                : root.ValueKind == JsonValueKind.Object ? [root]
                : null;
            if (items == null || items.Any(i => i.ValueKind != JsonValueKind.Object))
                return Task.FromResult(StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Data must be a JSON array of objects."));

            var columns = new List<string>();
            foreach (var p in items.SelectMany(i => i.EnumerateObject()))
                if (!columns.Contains(p.Name)) columns.Add(p.Name);
            var rows = items.Select(i => columns.Select(c =>
                i.TryGetProperty(c, out var v) && v.ValueKind != JsonValueKind.Null ? v.ToString() : "").ToArray()).ToList();

            var fullPath = Path.GetFullPath(filePath);
            var dir = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            var matrix = new List<string[]>();
            if (includeHeaders) matrix.Add(columns.ToArray());
            matrix.AddRange(rows);

            if (ReadSpreadsheetExecutor.ResolveFormat(fileFormat, fullPath) == "csv")
                File.WriteAllLines(fullPath, matrix.Select(r => string.Join(",", r.Select(EscapeCsvField))), new UTF8Encoding(false));
            else
                WriteXlsx(fullPath, sheetName, matrix);

            return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { filePath = fullPath, rowsWritten = rows.Count, ok = true }));
        }
        catch (Exception ex)
        {
            return Task.FromResult(FailUser(node, "Unable to write the spreadsheet. Check the file path, data and permissions.", ex, LogLevel.Warning));
        }
    }

    /// <summary>Quotes a CSV field when it holds a comma, quote or line break; quotes are doubled.</summary>
    public static string EscapeCsvField(string field)
    {
        if (string.IsNullOrEmpty(field)) return "";
        return field.IndexOfAny([',', '"', '\n', '\r']) >= 0
            ? "\"" + field.Replace("\"", "\"\"") + "\""
            : field;
    }

    /// <summary>Writes a minimal workbook: one sheet whose cells point into the shared-strings table.</summary>
    private static void WriteXlsx(string path, string sheetName, List<string[]> matrix)
    {
        if (File.Exists(path)) File.Delete(path);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Add(string name, string xml)
        {
            using var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
            w.Write(xml);
        }
        const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        const string rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        Add("[Content_Types].xml",
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
            "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
            "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
            "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
            "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>" +
            "<Override PartName=\"/xl/sharedStrings.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sharedStrings+xml\"/></Types>");
        Add("_rels/.rels",
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
            $"<Relationship Id=\"rId1\" Type=\"{rel}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
        Add("xl/workbook.xml",
            $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><workbook xmlns=\"{main}\" xmlns:r=\"{rel}\"><sheets>" +
            $"<sheet name=\"{SecurityElement.Escape(sheetName)}\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
        Add("xl/_rels/workbook.xml.rels",
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
            $"<Relationship Id=\"rId1\" Type=\"{rel}/worksheet\" Target=\"worksheets/sheet1.xml\"/>" +
            $"<Relationship Id=\"rId2\" Type=\"{rel}/sharedStrings\" Target=\"sharedStrings.xml\"/></Relationships>");
        // Cell text goes into the shared-strings table, as Excel writes it.
        var strings = new List<string>();
        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        var sb = new StringBuilder($"<?xml version=\"1.0\" encoding=\"UTF-8\"?><worksheet xmlns=\"{main}\"><sheetData>");
        for (var r = 0; r < matrix.Count; r++)
        {
            sb.Append($"<row r=\"{r + 1}\">");
            for (var c = 0; c < matrix[r].Length; c++)
            {
                if (!index.TryGetValue(matrix[r][c], out var si))
                {
                    si = index[matrix[r][c]] = strings.Count;
                    strings.Add(matrix[r][c]);
                }
                sb.Append($"<c r=\"{ColumnName(c)}{r + 1}\" t=\"s\"><v>{si}</v></c>");
            }
            sb.Append("</row>");
        }
        Add("xl/sharedStrings.xml", $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><sst xmlns=\"{main}\" count=\"{strings.Count}\" uniqueCount=\"{strings.Count}\">" +
            string.Concat(strings.Select(t => $"<si><t xml:space=\"preserve\">{SecurityElement.Escape(t)}</t></si>")) + "</sst>");
        Add("xl/worksheets/sheet1.xml", sb.Append("</sheetData></worksheet>").ToString());
    }

    private static string ColumnName(int index)
    {
        var name = "";
        for (var n = index + 1; n > 0; n = (n - 1) / 26)
            name = (char)('A' + (n - 1) % 26) + name;
        return name;
    }
}
