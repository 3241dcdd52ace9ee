using Dalsavik.Core.Engine;
using Dalsavik.Tests.Engine;

namespace Dalsavik.Tests.Connectors;

/// <summary>PDFs go to data/&lt;folder&gt; beside the test assembly, one fresh folder per test.</summary>
public sealed class PdfConnectorTests : IDisposable
{
    /// <summary>
    /// The Guid in the folder name keeps parallel tests from writing into the same data folder.
    /// </summary>
    private readonly string _folder = "pdf-test-" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Directory.Delete throws when the folder is missing, so every test must leave this folder
    /// behind.
    /// </summary>
    public void Dispose() => Directory.Delete(Path.Combine(AppContext.BaseDirectory, "data", _folder), recursive: true);

    [Fact]
    public async Task GenerateThenExtract_ReadsBackTheContent()
    {
        using var h = new EngineHarness();
        // extractText is given no file and reads the PDF written by the step before it.
        var ctx = await h.RunAsync(EngineHarness.Chain(
            ("pdf.generatePdf", new() { ["outputDirectory"] = _folder, ["outputFileName"] = "inv", ["title"] = "Invoice",
                ["content"] = "<h1>Invoice 17</h1><p>Total: 42.50 EUR</p><ul><li>Pump</li><li>Valve</li></ul>" }),
            ("pdf.extractText", new())));

        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        // "inv" gets the .pdf extension added. Names that already end in .pdf, such as letter.pdf,
        // are used as they are.
        Assert.Equal("inv.pdf", ctx.Out("n1").GetProperty("fileName").GetString());
        Assert.Equal(1, ctx.Out("n1").GetProperty("pageCount").GetInt32());
        var text = ctx.Out("n2").GetProperty("extractedText").GetString()!;
        Assert.Contains("Invoice 17", text);
        Assert.Contains("Total: 42.50 EUR", text);
        // List items come out of extraction with a bullet prefix.
        Assert.Contains("• Valve", text);
        // The generated page carries a "Page 1 of 1" footer, which extraction also returns.
        Assert.Contains("Page 1 of 1", text);
    }

    [Fact]
    public async Task FillConvertAndMerge_CarryTheTextIntoOneDocument()
    {
        using var h = new EngineHarness();
        // The merge needs both files on disk, so it runs as a separate run after this one has
        // completed.
        var ctx = await h.RunAsync(EngineHarness.Fan(
            ("pdf.fillTemplate", new() { ["outputDirectory"] = _folder, ["outputFileName"] = "letter.pdf",
                ["templateContent"] = "<p>Dear {{name}}, you owe {{amount}}.</p>", ["data"] = "{\"name\":\"Ada\",\"amount\":12}" }),
            ("pdf.convertToPdf", new() { ["outputDirectory"] = _folder, ["outputFileName"] = "notes.pdf",
                ["inputContent"] = string.Join("\n", Enumerable.Range(1, 130).Select(i => $"note {i}")) })));
        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        // Two placeholders, {{name}} and {{amount}}, are filled from data.
        Assert.Equal(2, ctx.Out("n1").GetProperty("placeholdersFilled").GetInt32());

        // inputFiles is a comma-separated list with a space after the comma, and its paths are
        // relative to the data folder.
        var merged = await h.RunAsync(EngineHarness.Chain(
            ("pdf.mergePdfs", new() { ["outputDirectory"] = _folder, ["outputFileName"] = "all.pdf", ["inputFiles"] = $"{_folder}/letter.pdf, {_folder}/notes.pdf" }),
            ("pdf.extractText", new())));

        Assert.Equal(WorkflowRunState.Completed, merged.State);
        Assert.Equal(2, merged.Out("n1").GetProperty("filesCount").GetInt32());
        var text = merged.Out("n2").GetProperty("extractedText").GetString()!;
        Assert.Contains("Dear Ada, you owe 12.", text);
        Assert.Contains("note 130", text);
        Assert.True(merged.Out("n2").GetProperty("pageCount").GetInt32() >= 3);
    }

    [Fact]
    public async Task ExtractFromMissingFile_FailsTheRun()
    {
        // This test writes no file, so the folder is created here for Dispose to delete.
        Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "data", _folder));
        using var h = new EngineHarness();
        var ctx = await h.RunOnceAsync(EngineHarness.Chain(("pdf.extractText", new() { ["filePath"] = $"{_folder}/none.pdf" })));
        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
        Assert.Equal($"PDF file not found: {_folder}/none.pdf", ctx.ErrorMessage);
    }
}
