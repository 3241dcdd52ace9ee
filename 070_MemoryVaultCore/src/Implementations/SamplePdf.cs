using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace MemoryVault.Core.Implementations;

/// <summary>
/// Minimal one-page PDF generator used for demo seed and smoke tests.
/// </summary>
public static class SamplePdf
{
    /// <summary>
    /// Title and body are written as a single line at one position, with no wrapping, so long text
    /// runs off the page.
    /// </summary>
    public static byte[] Create(string title, string body)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var page = builder.AddPage(PageSize.A4);
        // In PDF coordinates y counts up from the bottom; 780 sits near the top of an A4 page,
        // about 842 points high.
        page.AddText(title + " — " + body, fontSize: 12, position: new PdfPoint(50, 780), font: font);
        return builder.Build();
    }
}
