/*
 * Declares the two CSV connectors: a cloud one with the stream parse and generate capabilities,
 * and an on-premises one that also reads and writes local files. Both build the shared parse and
 * generate contracts from the same factory methods, and the flag they pass only sets
 * CloudCompatible. Setting names in these contracts are the keys the executors read from node
 * settings. The ConnectorId and CapabilityId pairs match the ones the executors report.
 */
using Dalsavik.Core.Connectors;
using System.Collections.Generic;

namespace Dalsavik.Connector.Csv;

/// <summary>
/// Cloud CSV connector — parse and generate CSV within pipeline streams.
/// </summary>
public sealed class CsvCloudConnectorDefinition : DeviceConnectorDefinition
{
    public override string ConnectorId          => "csvCloud";
    public override string DisplayName          => "CSV (Cloud)";
    public override string Icon                 => "☁️📄";
    public override string Color                => "#217346";
    public override string Description          => "Parse or generate CSV from pipeline streams — no local disk access.";
    /// <summary>
    /// Only this definition allows cloud execution; the on-premises one returns false.
    /// </summary>
    public override bool   SupportsCloudExecution => true;

    /// <summary>
    /// The property body builds a new list, with new contract objects, on every read.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities => [ParseCapability(true), GenerateCapability(true)];

    /// <summary>
    /// The delimiter setting keeps only its first character and falls back to a comma when empty.
    /// hasHeaderRow defaults to the string true.
    /// </summary>
    internal static CapabilityContract ParseCapability(bool cloudCompatible) => new()
    {
        CapabilityId = "parse",
        DisplayName  = "Parse CSV Stream",
        Icon         = "📥",
        Color        = "#217346",
        Category     = "integration",
        CapabilityType   = CapabilityType.Stream,
        SecurityLevel    = SecurityLevel.Safe,
        HasInput         = true,
        HasOutput        = true,
        IsSideEffectFree = true,
        CloudCompatible  = cloudCompatible,
        Description      = "Parses CSV text from Content or pipeline input into rows.",
        Settings =
        [
            new() { Name = "content",      Label = "CSV Content",    Type = "textarea" },
            new() { Name = "hasHeaderRow", Label = "Has Header Row", Type = "toggle", DefaultValue = "true" },
            new() { Name = "delimiter",    Label = "Delimiter",      Type = "text",   DefaultValue = "," },
        ],
        OutputsSchema = CsvShared.ParseOutputs,
    };

    /// <summary>
    /// Generate has no content setting and takes its rows only from pipeline input. When headers
    /// resolves to null, columns come from the first input row.
    /// </summary>
    internal static CapabilityContract GenerateCapability(bool cloudCompatible) => new()
    {
        CapabilityId = "generate",
        DisplayName  = "Generate CSV Stream",
        Icon         = "📤",
        Color        = "#217346",
        Category     = "integration",
        CapabilityType   = CapabilityType.Stream,
        SecurityLevel    = SecurityLevel.Safe,
        HasInput         = true,
        HasOutput        = true,
        IsSideEffectFree = true,
        CloudCompatible  = cloudCompatible,
        Description      = "Generates CSV text from the rows array in pipeline input.",
        Settings =
        [
            new() { Name = "headers",   Label = "Column Order (comma-separated, optional)", Type = "text" },
            new() { Name = "delimiter", Label = "Delimiter",                                Type = "text", DefaultValue = "," },
        ],
        OutputsSchema = CsvShared.GenerateOutputs,
    };
}

/// <summary>
/// On-prem CSV connector — parse/generate CSV streams plus read/write local .csv files.
/// </summary>
public sealed class CsvOnPremConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// The on-premises executors report csv here, and they reuse the same capability ids that the
    /// cloud executors report under csvCloud.
    /// </summary>
    public override string ConnectorId          => "csv";
    public override string DisplayName          => "CSV (On-Prem)";
    public override string Icon                 => "📄";
    public override string Color                => "#217346";
    public override string Description          => "Parse/generate CSV in pipeline streams and read/write local .csv files.";
    public override bool   SupportsCloudExecution => false;

    /// <summary>
    /// Holds four capabilities in order: parse, parseFile, generate and writeFile. The stream pair
    /// reuses the cloud factories with CloudCompatible false, and the two file capabilities are
    /// Device type and exist only here. parseFile requires filePath. writeFile's content falls back
    /// to pipeline input, whose content field a generate result supplies. writeFile is the only
    /// capability marked Restricted and not side-effect free, because its executor creates
    /// directories and overwrites files on disk.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        CsvCloudConnectorDefinition.ParseCapability(false),

        new CapabilityContract
        {
            CapabilityId = "parseFile", DisplayName = "Parse CSV File", Icon = "📁",
            Color = "#217346", Category = "integration",
            CapabilityType = CapabilityType.Device, SecurityLevel = SecurityLevel.Safe,
            HasInput = true, HasOutput = true, IsSideEffectFree = true, CloudCompatible = false,
            Description = "Reads and parses a local CSV file into rows.",
            Settings =
            [
                new() { Name = "filePath",     Label = "File Path",      Type = "text",  Required = true },
                new() { Name = "hasHeaderRow",  Label = "Has Header Row", Type = "toggle", DefaultValue = "true" },
                new() { Name = "delimiter",     Label = "Delimiter",      Type = "text",   DefaultValue = "," },
            ],
            OutputsSchema = CsvShared.ParseOutputs,
        },

        CsvCloudConnectorDefinition.GenerateCapability(false),

        new CapabilityContract
        {
            CapabilityId = "writeFile", DisplayName = "Write CSV File", Icon = "💾",
            Color = "#217346", Category = "integration",
            CapabilityType = CapabilityType.Device, SecurityLevel = SecurityLevel.Restricted,
            HasInput = true, HasOutput = true, IsSideEffectFree = false, CloudCompatible = false,
            Description = "Writes CSV text to a local file path.",
            Settings =
            [
                new() { Name = "filePath", Label = "Output File Path",      Type = "text",     Required = true },
                new() { Name = "content",  Label = "Content (or from pipeline)", Type = "textarea" },
            ],
            OutputsSchema = CsvShared.WriteFileOutputs,
        },
    ];
}
