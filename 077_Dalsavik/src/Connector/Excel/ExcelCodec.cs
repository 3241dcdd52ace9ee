using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Text;
using ExcelDataReader;

namespace Dalsavik.Connector.Excel;

/// <summary>
/// Reads the first sheet of an .xlsx workbook into rows, and writes rows as a one-sheet workbook
/// (Sheet1) with every cell an inline string, so values round-trip as the text they were.
/// </summary>
internal static class ExcelCodec
{
    // ExcelDataReader's configuration asks for code page 1252, which .NET serves only from this provider.
    static ExcelCodec() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    internal static List<Dictionary<string, object?>> ParseXlsx(byte[] bytes, bool hasHeaderRow)
    {
        using var stream = new MemoryStream(bytes);
        using var reader = ExcelReaderFactory.CreateOpenXmlReader(stream);
        var lines = new List<List<string>>();
        while (reader.Read())
        {
            var line = new List<string>(reader.FieldCount);
            for (var i = 0; i < reader.FieldCount; i++)
                line.Add(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture) ?? "");
            lines.Add(line);
        }
        return TabularRowsHelper.LinesToRows(lines, hasHeaderRow);
    }

    internal static string GenerateXlsxBase64(List<Dictionary<string, object?>> rows, string[]? headers)
    {
        // Without explicit headers the columns are the keys of all rows, in first-seen order.
        var columns = headers ?? rows.SelectMany(r => r.Keys).Distinct().ToArray();
        var sheet = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
            "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
        void Row(int index, IEnumerable<string> cells)
        {
            sheet.Append($"<row r=\"{index}\">");
            foreach (var cell in cells)
                sheet.Append("<c t=\"inlineStr\"><is><t xml:space=\"preserve\">").Append(SecurityElement.Escape(cell)).Append("</t></is></c>");
            sheet.Append("</row>");
        }
        Row(1, columns);
        for (var r = 0; r < rows.Count; r++)
            Row(r + 2, columns.Select(c => Convert.ToString(rows[r].GetValueOrDefault(c), CultureInfo.InvariantCulture) ?? ""));
        sheet.Append("</sheetData></worksheet>");

        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            void Part(string name, string xml)
            {
                using var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
                w.Write(xml);
            }
            const string pkg = "http://schemas.openxmlformats.org/package/2006/";
            const string off = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            Part("[Content_Types].xml", $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"{pkg}content-types\">" +
                "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
                "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
            Part("_rels/.rels", $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"{pkg}relationships\">" +
                $"<Relationship Id=\"rId1\" Type=\"{off}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
            Part("xl/workbook.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" " +
                $"xmlns:r=\"{off}\"><sheets><sheet name=\"Sheet1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
            Part("xl/_rels/workbook.xml.rels", $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"{pkg}relationships\">" +
                $"<Relationship Id=\"rId1\" Type=\"{off}/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
            Part("xl/worksheets/sheet1.xml", sheet.ToString());
        }
        return Convert.ToBase64String(buffer.ToArray());
    }
}
