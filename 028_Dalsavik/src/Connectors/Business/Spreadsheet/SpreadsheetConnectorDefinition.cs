/*
 * Describes a file-based spreadsheet connector. It supplies fixed identity and display values, and
 * four capability contracts for reading, writing, appending to and filtering spreadsheet files.
 * Nothing here opens a file. The class overrides members of the base definition to describe each
 * operation's settings form and the output keys it reports. Each capability's OutputsSchema points
 * at one of the static dictionaries declared at the end of the class.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connectors.Business.Spreadsheet;

/// <summary>
/// Spreadsheet connector — read, write, append, and query Excel/CSV files.
/// </summary>
public sealed class SpreadsheetConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// Machine-facing key for the connector, kept apart from the human-facing DisplayName on the
    /// next line.
    /// </summary>
    public override string ConnectorId => "spreadsheet";
    public override string DisplayName => "Spreadsheet";
    /// <summary>
    /// Icon is a single emoji and Color a six-digit hex RGB string. The read capability reuses this
    /// same green, while write, append and query each carry their own color.
    /// </summary>
    public override string Icon => "📊";
    public override string Color => "#16a34a";
    /// <summary>
    /// Plain text only: it points users to other connector ids for new pipeline work, but nothing
    /// in this class acts on that advice.
    /// </summary>
    public override string Description => "Legacy on-prem file spreadsheet ops (read, write, append, query). For new pipeline ETL prefer csvCloud / excelCloud (cloud streams) or csv / excel (on-prem streams + files).";
    /// <summary>
    /// False here matches CloudCompatible = false on each of the four capabilities, so changing one
    /// without the others would leave the connector and its capabilities disagreeing.
    /// </summary>
    public override bool SupportsCloudExecution => false;

    /// <summary>
    /// Expression-bodied, so every get builds a new list with fresh contract, setting and option
    /// objects, and callers should not expect the same references across reads. Setting defaults
    /// are all text, even for toggle and number fields; for example, maxRows defaults to "10000"
    /// and hasHeaders to "true".
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new()
        {
            // The two ReadOnly operations, read and query, also set IsSideEffectFree, while write
            // and append are ReadWrite and leave that flag unset. Read and query default
            // fileFormat to auto. Write also defaults to auto and labels it as detection from the
            // file extension. Append offers only csv and xlsx, with csv as its default. filePath
            // is required by every capability, and the query also requires filterColumn and
            // filterValue.
            CapabilityId = "readSpreadsheet",
            DisplayName = "Read Spreadsheet",
            Icon = "📖", Color = "#16a34a", Category = "business",
            CapabilityType = CapabilityType.Action, SecurityLevel = SecurityLevel.ReadOnly,
            HasInput = true, HasOutput = true, IsSideEffectFree = true,
            CloudCompatible = false,
            Description = "Reads rows from an Excel (.xlsx) or CSV file. Returns data as JSON objects using column headers as keys.",
            Settings =
            [
                new() { Name = "filePath", Label = "File Path", Type = "text", Required = true, Placeholder = "C:\\Data\\report.xlsx or /data/report.csv" },
                new() { Name = "fileFormat", Label = "File Format", Type = "select", DefaultValue = "auto", Options = [
                    new() { Value = "auto", Label = "Auto-detect" }, new() { Value = "xlsx", Label = "Excel (.xlsx)" }, new() { Value = "csv", Label = "CSV" }
                ]},
                new() { Name = "sheetName", Label = "Sheet Name (Excel only)", Type = "text", Placeholder = "Sheet1 (default: first sheet)" },
                new() { Name = "hasHeaders", Label = "First Row is Header", Type = "toggle", DefaultValue = "true" },
                new() { Name = "maxRows", Label = "Max Rows", Type = "number", DefaultValue = "10000" },
                new() { Name = "skipRows", Label = "Skip Rows (from top)", Type = "number", DefaultValue = "0" }
            ],
            OutputsSchema = ReadOutputs
        },
        new()
        {
            CapabilityId = "writeSpreadsheet",
            DisplayName = "Write Spreadsheet",
            Icon = "✍️", Color = "#dc2626", Category = "business",
            CapabilityType = CapabilityType.Action, SecurityLevel = SecurityLevel.ReadWrite,
            HasInput = true, HasOutput = true,
            CloudCompatible = false,
            Description = "Writes rows to an Excel (.xlsx) or CSV file. Input data comes from the pipeline or a JSON array in settings.",
            Settings =
            [
                new() { Name = "filePath", Label = "Output File Path", Type = "text", Required = true, Placeholder = "C:\\Data\\output.xlsx or /data/output.csv" },
                new() { Name = "fileFormat", Label = "File Format", Type = "select", DefaultValue = "auto", Options = [
                    new() { Value = "auto", Label = "Auto-detect from extension" }, new() { Value = "xlsx", Label = "Excel (.xlsx)" }, new() { Value = "csv", Label = "CSV" }
                ]},
                new() { Name = "sheetName", Label = "Sheet Name (Excel only)", Type = "text", DefaultValue = "Sheet1" },
                new() { Name = "includeHeaders", Label = "Include Headers", Type = "toggle", DefaultValue = "true" },
                new() { Name = "data", Label = "Data (JSON array, or from pipeline)", Type = "textarea", Placeholder = "[{\"name\":\"John\",\"age\":30},{\"name\":\"Jane\",\"age\":25}]" }
            ],
            OutputsSchema = WriteOutputs
        },
        new()
        {
            CapabilityId = "appendRow",
            DisplayName = "Append Row",
            Icon = "➕", Color = "#ea580c", Category = "business",
            CapabilityType = CapabilityType.Action, SecurityLevel = SecurityLevel.ReadWrite,
            HasInput = true, HasOutput = true,
            CloudCompatible = false,
            Description = "Appends a single row to an existing spreadsheet. The row data comes from the pipeline input or settings. Creates the file with headers if it doesn't exist.",
            Settings =
            [
                new() { Name = "filePath", Label = "File Path", Type = "text", Required = true, Placeholder = "C:\\Data\\log.csv" },
                new() { Name = "fileFormat", Label = "File Format", Type = "select", DefaultValue = "csv", Options = [
                    new() { Value = "csv", Label = "CSV" }, new() { Value = "xlsx", Label = "Excel (.xlsx)" }
                ]},
                new() { Name = "sheetName", Label = "Sheet Name (Excel only)", Type = "text", DefaultValue = "Sheet1" },
                new() { Name = "rowData", Label = "Row Data (JSON object, or from pipeline)", Type = "textarea", Placeholder = "{\"name\":\"John\",\"email\":\"john@example.com\",\"timestamp\":\"2025-01-01\"}" }
            ],
            OutputsSchema = AppendOutputs
        },
        new()
        {
            CapabilityId = "querySpreadsheet",
            DisplayName = "Query Spreadsheet",
            Icon = "🔎", Color = "#0ea5e9", Category = "business",
            CapabilityType = CapabilityType.Action, SecurityLevel = SecurityLevel.ReadOnly,
            HasInput = true, HasOutput = true, IsSideEffectFree = true,
            CloudCompatible = false,
            Description = "Reads a spreadsheet and filters rows by a column value. Useful for lookups without a database.",
            Settings =
            [
                new() { Name = "filePath", Label = "File Path", Type = "text", Required = true, Placeholder = "C:\\Data\\customers.xlsx" },
                new() { Name = "fileFormat", Label = "File Format", Type = "select", DefaultValue = "auto", Options = [
                    new() { Value = "auto", Label = "Auto-detect" }, new() { Value = "xlsx", Label = "Excel (.xlsx)" }, new() { Value = "csv", Label = "CSV" }
                ]},
                new() { Name = "sheetName", Label = "Sheet Name (Excel only)", Type = "text" },
                new() { Name = "filterColumn", Label = "Filter Column", Type = "text", Required = true, Placeholder = "status" },
                new() { Name = "filterValue", Label = "Filter Value", Type = "text", Required = true, Placeholder = "active" },
                new() { Name = "caseSensitive", Label = "Case Sensitive", Type = "toggle", DefaultValue = "false" }
            ],
            OutputsSchema = QueryOutputs
        }
    ];

    /// <summary>
    /// Output notes for readSpreadsheet. Each key names an output field, and each value is text
    /// whose first word gives the field's type, followed by an em dash and a description. Being
    /// static, the dictionary is created once and referenced by every contract the Capabilities
    /// getter builds.
    /// </summary>
    private static readonly Dictionary<string, object> ReadOutputs = new()
    {
        ["rows"] = "array — result rows as JSON objects (column headers as keys)",
        ["rowCount"] = "number — number of rows returned",
        ["columnNames"] = "array — list of column headers",
        ["sheetName"] = "string — name of the sheet read (Excel only)",
        ["ok"] = "boolean — true if file was read successfully"
    };

    /// <summary>
    /// Output notes for writeSpreadsheet, which reports only the path and a row count, not the
    /// written rows.
    /// </summary>
    private static readonly Dictionary<string, object> WriteOutputs = new()
    {
        ["filePath"] = "string — path of the written file",
        ["rowsWritten"] = "number — number of rows written",
        ["ok"] = "boolean — true if file was written successfully"
    };

    /// <summary>
    /// Output notes for appendRow: totalRows is the count after the append, not the number of rows
    /// added.
    /// </summary>
    private static readonly Dictionary<string, object> AppendOutputs = new()
    {
        ["filePath"] = "string — path of the file",
        ["totalRows"] = "number — total rows after append",
        ["ok"] = "boolean — true if row was appended"
    };

    /// <summary>
    /// Output notes for querySpreadsheet, which separates matches from the sheet size. For example,
    /// a 200-row sheet with 15 rows whose filter column equals the filter value reports matchCount
    /// 15 and totalRows 200.
    /// </summary>
    private static readonly Dictionary<string, object> QueryOutputs = new()
    {
        ["rows"] = "array — matching rows as JSON objects",
        ["matchCount"] = "number — number of matching rows",
        ["totalRows"] = "number — total rows in the sheet",
        ["ok"] = "boolean — true if query executed successfully"
    };
}
