/*
 * Declares the on-premises Excel connector under the id "excel" and lists its capabilities in this
 * order: the stream parse capability, a local parseFile capability, the stream generate capability
 * and a local writeFile capability. The stream parse and generate capabilities come from the cloud
 * definition's factory methods, called with false. SupportsCloudExecution is false, and both file
 * capabilities are marked as not cloud compatible because they read or write the local file
 * system. Output schemas come from the shared templates in ExcelShared.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Excel;

public sealed class ExcelOnPremConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// Matches the ConnectorId that ExcelParseFileExecutor and ExcelWriteFileExecutor return.
    /// </summary>
    public override string ConnectorId => "excel";
    public override string DisplayName => "Excel (On-Prem)";
    public override string Icon => "📊";
    public override string Color => "#185ABD";
    public override string Description => "Parse/generate Excel (.xlsx) in pipeline streams and read/write local workbook files.";
    public override bool SupportsCloudExecution => false;

    /// <summary>
    /// The setting names declared here ("filePath", "hasHeaderRow", "content") are the keys the
    /// executors read from node.Settings, so renaming one on only one side silently breaks that
    /// setting.
    /// </summary>
    public override System.Collections.Generic.IReadOnlyList<CapabilityContract> Capabilities =>
    [
        ExcelCloudConnectorDefinition.ParseCapability(false),
        new()
        {
            CapabilityId = "parseFile",
            DisplayName = "Parse Excel File",
            Icon = "📁",
            Color = "#185ABD",
            Category = "integration",
            CapabilityType = CapabilityType.Integration,
            SecurityLevel = SecurityLevel.ReadOnly,
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = true,
            CloudCompatible = false,
            Description = "Reads and parses a local .xlsx file into rows (first sheet only).",
            Settings =
            [
                new SettingDefinition { Name = "filePath", Label = "File Path", Type = "text", Required = true },
                new SettingDefinition { Name = "hasHeaderRow", Label = "Has Header Row", Type = "toggle", DefaultValue = "true" }
            ],
            OutputsSchema = ExcelShared.ParseOutputs
        },
        ExcelCloudConnectorDefinition.GenerateCapability(false),
        new()
        {
            CapabilityId = "writeFile",
            DisplayName = "Write Excel File",
            Icon = "💾",
            Color = "#185ABD",
            Category = "integration",
            CapabilityType = CapabilityType.Integration,
            SecurityLevel = SecurityLevel.Write,
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = false,
            CloudCompatible = false,
            Description = "Writes base64-encoded .xlsx content to a local file path.",
            Settings =
            [
                new SettingDefinition { Name = "filePath", Label = "Output File Path", Type = "text", Required = true },
                new SettingDefinition { Name = "content", Label = "Base64 Content (or from pipeline)", Type = "textarea" }
            ],
            OutputsSchema = ExcelShared.WriteFileOutputs
        }
    ];
}
