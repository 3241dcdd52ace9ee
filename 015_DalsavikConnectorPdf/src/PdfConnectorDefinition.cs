/*
 * Describes the pdf connector to the engine: display metadata plus five capability contracts, each
 * pairing a settings form with an output schema. Contracts are built from static pieces on every
 * read of Capabilities, so all of them share the same output schema dictionaries and the two
 * CommonSettings entries. MergePdfsExecutor returns the same "pdf" and "mergePdfs" ids, and its
 * result object uses exactly the MergeOutputs keys. Four capabilities spread CommonSettings first
 * so the output folder and file name fields lead their forms; extractText has neither.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Pdf;

/// <summary>
/// Holds no instance state; every member is a constant or is computed from static fields.
/// </summary>
public sealed class PdfConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// Matches the ConnectorId returned by MergePdfsExecutor.
    /// </summary>
    public override string ConnectorId => "pdf";
    public override string DisplayName => "PDF Generator";
    public override string Icon => "📄";
    /// <summary>
    /// Every capability contract below repeats this same color.
    /// </summary>
    public override string Color => "#dc2626";
    /// <summary>
    /// The operations listed here correspond one to one with the five capability contracts below.
    /// </summary>
    public override string Description => "Generate, fill, merge, convert, and extract text from PDF documents. Create invoices, contracts, reports, and other business documents from templates. Extract text from PDF invoices for downstream field parsing. Perfect for automating document generation and processing in business workflows.";
    public override bool SupportsCloudExecution => true;
    /// <summary>
    /// Expression-bodied, so each read builds a new list and new CapabilityContract objects, while
    /// the CommonSettings entries and schema dictionaries are the same instances in every list, so
    /// changing one of them changes every capability that uses it. Because this runs on access
    /// rather than at type load, the static fields declared below are already initialized when it
    /// is evaluated.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new CapabilityContract
        {
            // All five contracts share Category business, CapabilityType Instant, SecurityLevel
            // Low, input and output enabled and the connector color; they differ only in settings
            // and schema. Only this one offers Legal among page sizes, while fillTemplate and
            // convertToPdf list A4 and Letter. DefaultValue is a string even for the number field,
            // as with "15" for marginMm.
            CapabilityId = "generatePdf", DisplayName = "Generate PDF",
            Icon = "📄", Color = "#dc2626", Category = "business",
            CapabilityType = CapabilityType.Instant, SecurityLevel = SecurityLevel.Low,
            HasInput = true, HasOutput = true,
            Description = "Generates a PDF document from HTML or plain text content. Supports basic styling, tables, headers, and footers. Content can come from the pipeline (previous step output) or from settings.",
            OutputsSchema = GenerateOutputs,
            Settings =
            [
                ..CommonSettings,
                new SettingDefinition
                {
                    Name = "content", Label = "Content (HTML or Plain Text)", Type = "textarea", Required = true,
                    Placeholder = "<h1>Invoice #{{invoiceNumber}}</h1><p>Date: {{date}}</p><table>..."
                },
                new SettingDefinition
                {
                    Name = "contentType", Label = "Content Type", Type = "select", DefaultValue = "html",
                    Options = [new() { Value = "html", Label = "HTML" }, new() { Value = "text", Label = "Plain Text" }]
                },
                new SettingDefinition { Name = "title", Label = "Document Title", Type = "text", Placeholder = "Invoice #12345" },
                new SettingDefinition
                {
                    Name = "pageSize", Label = "Page Size", Type = "select", DefaultValue = "A4",
                    Options = [new() { Value="A4",Label="A4 (210 × 297 mm)" },new() { Value="Letter",Label="Letter (8.5 × 11 in)" },new() { Value="Legal",Label="Legal (8.5 × 14 in)" }]
                },
                new SettingDefinition { Name = "headerText", Label = "Header Text", Type = "text", Placeholder = "Company Name — Confidential" },
                new SettingDefinition { Name = "footerText", Label = "Footer Text", Type = "text", DefaultValue = "Page {{pageNumber}} of {{totalPages}}" },
                new SettingDefinition { Name = "marginMm", Label = "Margins (mm)", Type = "number", DefaultValue = "15" }
            ]
        },
        new CapabilityContract
        {
            CapabilityId = "fillTemplate", DisplayName = "Fill Template",
            Icon = "📝", Color = "#dc2626", Category = "business",
            CapabilityType = CapabilityType.Instant, SecurityLevel = SecurityLevel.Low,
            HasInput = true, HasOutput = true,
            Description = "Fills an HTML template with variable values and generates a PDF. Use {{variableName}} placeholders in the template. Values can come from the pipeline or from the data field.",
            OutputsSchema = FillOutputs,
            Settings =
            [
                ..CommonSettings,
                new SettingDefinition { Name = "templatePath", Label = "Template File Path", Type = "text", Placeholder = "templates/invoice-template.html" },
                new SettingDefinition {
                    Name = "templateContent", Label = "Template Content (inline)", Type = "textarea",
                    Placeholder = "<h1>Invoice for {{customerName}}</h1><p>Amount: {{amount}}</p>"
                },
                new SettingDefinition {
                    Name = "data", Label = "Template Data (JSON)", Type = "textarea",
                    Placeholder = "{\"customerName\": \"John Doe\", \"amount\": \"$150.00\", \"date\": \"2024-01-15\"}"
                },
                new SettingDefinition
                {
                    Name = "pageSize", Label = "Page Size", Type = "select", DefaultValue = "A4",
                    Options = [new() { Value="A4",Label="A4 (210 × 297 mm)" },new() { Value="Letter",Label="Letter (8.5 × 11 in)" }]
                }
            ]
        },
        new CapabilityContract
        {
            CapabilityId = "mergePdfs", DisplayName = "Merge PDFs",
            Icon = "📎", Color = "#dc2626", Category = "business",
            CapabilityType = CapabilityType.Instant, SecurityLevel = SecurityLevel.Low,
            HasInput = true, HasOutput = true,
            Description = "Merges multiple PDF files into a single document. Specify file paths as a comma-separated list or pass them from the pipeline.",
            OutputsSchema = MergeOutputs,
            Settings =
            [
                ..CommonSettings,
                new SettingDefinition {
                    Name = "inputFiles", Label = "PDF Files to Merge (comma-separated paths)", Type = "textarea", Required = true,
                    Placeholder = "report-part1.pdf, report-part2.pdf, appendix.pdf"
                }
            ]
        },
        new CapabilityContract
        {
            CapabilityId = "convertToPdf", DisplayName = "Convert to PDF",
            Icon = "🔄", Color = "#dc2626", Category = "business",
            CapabilityType = CapabilityType.Instant, SecurityLevel = SecurityLevel.Low,
            HasInput = true, HasOutput = true,
            Description = "Converts a text or HTML file to PDF format. Reads the input file and generates a PDF preserving formatting.",
            OutputsSchema = ConvertOutputs,
            Settings =
            [
                ..CommonSettings,
                new SettingDefinition { Name = "inputFile", Label = "Input File Path", Type = "text", Placeholder = "reports/monthly-report.html" },
                new SettingDefinition { Name = "inputContent", Label = "Content to Convert (inline)", Type = "textarea", Placeholder = "Paste HTML or plain text content here" },
                new SettingDefinition
                {
                    Name = "pageSize", Label = "Page Size", Type = "select", DefaultValue = "A4",
                    Options = [new() { Value="A4",Label="A4 (210 × 297 mm)" },new() { Value="Letter",Label="Letter (8.5 × 11 in)" }]
                }
            ]
        },
        new CapabilityContract
        {
            CapabilityId = "extractText", DisplayName = "Extract Text from PDF",
            Icon = "🔍", Color = "#dc2626", Category = "business",
            CapabilityType = CapabilityType.Instant, SecurityLevel = SecurityLevel.Low,
            HasInput = true, HasOutput = true,
            Description = "Extracts plain text from a PDF file that has a text layer. Ideal for digital invoices and reports. For scanned PDFs without a text layer, use Vision OCR instead. Accepts file path from settings or from the pipeline (path, filePath, or forEach item).",
            OutputsSchema = ExtractOutputs,
            Settings =
            [
                new SettingDefinition
                {
                    // The only setting of extractText; its description also lets the path come
                    // from the pipeline as path, filePath or a forEach item, and the placeholder
                    // shows an absolute path, unlike the relative paths other capabilities
                    // suggest.
                    Name = "filePath", Label = "PDF File Path", Type = "text",
                    Placeholder = "C:/invoices/invoice-001.pdf — or pass path from pipeline"
                }
            ]
        }
    ];

    // ── Output schemas ───────────────────────────────────────────────────────

    private static readonly Dictionary<string, object> GenerateOutputs = new()
    {
        ["filePath"]    = "string — full path to the generated PDF file",
        ["fileName"]    = "string — name of the generated file",
        ["fileSizeKb"]  = "number — file size in kilobytes",
        ["pageCount"]   = "number — number of pages in the generated PDF",
        ["ok"]          = "boolean — true if PDF was generated successfully",
    };

    /// <summary>
    /// Like every schema here, values are descriptive strings in the form type — meaning; this one
    /// replaces pageCount with fieldsUsed, the number of placeholders filled.
    /// </summary>
    private static readonly Dictionary<string, object> FillOutputs = new()
    {
        ["filePath"]    = "string — full path to the generated PDF file",
        ["fileName"]    = "string — name of the generated file",
        ["fileSizeKb"]  = "number — file size in kilobytes",
        ["fieldsUsed"]  = "number — number of template placeholders filled",
        ["ok"]          = "boolean — true if template was filled successfully",
    };

    /// <summary>
    /// Keys match the object MergePdfsExecutor returns on success, where totalPages is estimated
    /// from the laid-out lines; its simulated result also adds simulated, which is not listed here.
    /// </summary>
    private static readonly Dictionary<string, object> MergeOutputs = new()
    {
        ["filePath"]    = "string — full path to the merged PDF file",
        ["fileName"]    = "string — name of the merged file",
        ["fileSizeKb"]  = "number — file size in kilobytes",
        ["totalPages"]  = "number — total pages in the merged document",
        ["filesCount"]  = "number — number of input files merged",
        ["ok"]          = "boolean — true if merge was successful",
    };

    /// <summary>
    /// The smallest schema: file location, size and ok, with no page count.
    /// </summary>
    private static readonly Dictionary<string, object> ConvertOutputs = new()
    {
        ["filePath"]    = "string — full path to the converted PDF file",
        ["fileName"]    = "string — name of the converted file",
        ["fileSizeKb"]  = "number — file size in kilobytes",
        ["ok"]          = "boolean — true if conversion was successful",
    };

    /// <summary>
    /// Describes the source PDF rather than a generated one, so it has text and charCount but no
    /// fileSizeKb; pageCount is an estimate.
    /// </summary>
    private static readonly Dictionary<string, object> ExtractOutputs = new()
    {
        ["text"]        = "string — extracted plain text from the PDF",
        ["filePath"]    = "string — full path to the source PDF file",
        ["fileName"]    = "string — name of the source file",
        ["pageCount"]   = "number — estimated number of pages",
        ["charCount"]   = "number — character count of extracted text",
        ["ok"]          = "boolean — true if text was extracted successfully",
    };

    /// <summary>
    /// Spread at the front of four settings lists; being static readonly, the list reference cannot
    /// change, and its entries are the same objects in every capability that includes them.
    /// </summary>
    private static readonly List<SettingDefinition> CommonSettings =
    [
        new SettingDefinition
        {
            // This default equals the folder MergePdfsExecutor falls back to when the setting is
            // absent, and the placeholder states that the folder is relative to the data
            // directory.
            Name = "outputDirectory", Label = "Output Folder", Type = "text", DefaultValue = "generated-pdfs",
            Placeholder = "Folder where PDFs will be saved (relative to data directory)"
        },
        new SettingDefinition
        {
            Name = "outputFileName", Label = "Output File Name", Type = "text",
            Placeholder = "invoice-{{date}}.pdf — supports {{variable}} placeholders"
        }
    ];
}
