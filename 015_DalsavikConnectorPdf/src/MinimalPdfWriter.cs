using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Dalsavik.Connector.Pdf;

/// <summary>
/// Text-only PDF writing and reading on PdfPig: lines are wrapped to the page width in Helvetica
/// 10 pt and flowed over as many pages as needed, with an optional title, header and footer.
/// </summary>
public static class MinimalPdfWriter
{
    private const double FontSize = 10, LineHeight = 14, TitleSize = 16, SmallSize = 8;
    /// <summary>Room the title takes on the first page.</summary>
    private const double TitleSpace = 28;
    private const string Unreadable = "[PDF content could not be extracted as text]";

    private static double MarginPt(int marginMm) => Math.Max(0, marginMm) * 72.0 / 25.4;

    private static int LinesPerPage(float pageHeight, int marginMm) =>
        Math.Max(1, (int)((pageHeight - 2 * MarginPt(marginMm) - 2 * LineHeight) / LineHeight));

    /// <summary>Pages needed for the lines as given (without wrapping).</summary>
    public static int EstimatePageCount(List<string> lines, float pageHeight, int marginMm) =>
        Math.Max(1, (int)Math.Ceiling(lines.Count / (double)LinesPerPage(pageHeight, marginMm)));

    public static byte[] Generate(List<string> lines, string title, string header, string footer, float pageWidth, float pageHeight, int marginMm)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var bold = builder.AddStandard14Font(Standard14Font.HelveticaBold);
        var margin = MarginPt(marginMm);
        // Helvetica averages about half an em per character; wrap a little under that width.
        var maxChars = Math.Max(10, (int)((pageWidth - 2 * margin) / (FontSize * 0.55)));
        var wrapped = lines.SelectMany(l => Wrap(Encodable(l), maxChars)).ToList();
        var perPage = LinesPerPage(pageHeight, marginMm);

        var pages = new List<List<string>>();
        var first = string.IsNullOrWhiteSpace(title) ? perPage : Math.Max(1, perPage - (int)(TitleSpace / LineHeight));
        for (int i = 0, take = first; i < wrapped.Count || pages.Count == 0; i += take, take = perPage)
            pages.Add(wrapped.Skip(i).Take(take).ToList());

        for (var p = 0; p < pages.Count; p++)
        {
            var page = builder.AddPage(pageWidth, pageHeight);
            var y = pageHeight - margin - LineHeight;
            if (!string.IsNullOrWhiteSpace(header))
                page.AddText(Encodable(header), SmallSize, new PdfPoint(margin, pageHeight - margin / 2 - SmallSize), font);
            if (p == 0 && !string.IsNullOrWhiteSpace(title))
            {
                page.AddText(Encodable(title), TitleSize, new PdfPoint(margin, y), bold);
                y -= TitleSpace;
            }
            foreach (var line in pages[p])
            {
                if (line.Length > 0) page.AddText(line, FontSize, new PdfPoint(margin, y), font);
                y -= LineHeight;
            }
            if (!string.IsNullOrWhiteSpace(footer))
            {
                var text = footer.Replace("{{pageNumber}}", (p + 1).ToString()).Replace("{{totalPages}}", pages.Count.ToString());
                page.AddText(Encodable(text), SmallSize, new PdfPoint(margin, margin / 2), font);
            }
        }
        return builder.Build();
    }

    /// <summary>The text of every page in reading order, pages separated by a newline.</summary>
    public static string ExtractTextFromPdf(byte[] pdf)
    {
        try
        {
            using var doc = PdfDocument.Open(pdf);
            var text = string.Join("\n", doc.GetPages().Select(p => ContentOrderTextExtractor.GetText(p))).Trim();
            return text.Length > 0 ? text : Unreadable;
        }
        catch (Exception)
        {
            return Unreadable;
        }
    }

    public static int CountPages(byte[] pdf)
    {
        try { using var doc = PdfDocument.Open(pdf); return doc.NumberOfPages; }
        catch (Exception) { return 0; }
    }

    private static IEnumerable<string> Wrap(string line, int maxChars)
    {
        var rest = line.TrimEnd();
        while (rest.Length > maxChars)
        {
            var cut = rest.LastIndexOf(' ', maxChars);
            if (cut <= 0) cut = maxChars;
            yield return rest[..cut].TrimEnd();
            rest = rest[cut..].TrimStart();
        }
        yield return rest;
    }

    /// <summary>Standard 14 fonts carry WinAnsi characters only; anything else becomes '?'.</summary>
    private static string Encodable(string s) => new(s.Select(c =>
        c is '\t' ? ' ' : (c >= ' ' && c < '\u007f') || (c >= '\u00a0' && c <= '\u00ff') || "€‚ƒ„…†‡ˆ‰Š‹ŒŽ‘’“”•–—˜™š›œžŸ".Contains(c) ? c : '?').ToArray());
}
