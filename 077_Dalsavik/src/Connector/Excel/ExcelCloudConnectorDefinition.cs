/*
 * Describes the cloud-runnable Excel connector: its id, display metadata and two capability
 * contracts. One contract turns base64 .xlsx text into rows, and the other turns rows into base64
 * .xlsx. The executors that report connector id "excelCloud" with capability "parse" or "generate"
 * do the work; this class only declares settings, flags and output schemas.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Excel;

public sealed class ExcelCloudConnectorDefinition : DeviceConnectorDefinition
{
    public override string ConnectorId => "excelCloud";
    public override string DisplayName => "Excel (Cloud)";
    public override string Icon => "☁️📊";
    public override string Color => "#185ABD";
    public override string Description => "Parse or generate Excel (.xlsx) from pipeline streams — no local disk access.";
    /// <summary>
    /// This pairs with the true value passed to each capability builder below, so the connector and
    /// both of its contracts are marked cloud-compatible.
    /// </summary>
    public override bool SupportsCloudExecution => true;

    /// <summary>
    /// Because this is expression-bodied, every read builds a new array and new contract objects.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities => new[]
    {
        ParseCapability(cloudCompatible: true),
        GenerateCapability(cloudCompatible: true),
    };

    /// <summary>
    /// The flag goes straight into CloudCompatible, so the same parse contract can be built with
    /// either value; here it is called with true.
    /// </summary>
    internal static CapabilityContract ParseCapability(bool cloudCompatible) => new()
    {
        CapabilityId = "parse",
        DisplayName = "Parse Excel Stream",
        Icon = "📥",
        Color = "#185ABD",
        Category = "integration",
        CapabilityType = CapabilityType.Integration,
        SecurityLevel = SecurityLevel.High,
        HasInput = true,
        HasOutput = true,
        IsSideEffectFree = true,
        CloudCompatible = cloudCompatible,
        Description = "Parses base64-encoded .xlsx bytes from Content or pipeline input into rows.",
        Settings = new[]
        {
            new SettingDefinition
            {
                // The parse executor resolves this setting together with the pipeline input
                // through TabularRowsHelper.ResolveContent, and the step fails if the result is
                // empty.
                Name = "content",
                Label = "Base64 .xlsx Content",
                Type = "textarea",
            },
            new SettingDefinition
            {
                Name = "hasHeaderRow",
                Label = "Has Header Row",
                Type = "toggle",
                DefaultValue = "true",
            },
        },
        OutputsSchema = ExcelShared.ParseOutputs,
    };

    internal static CapabilityContract GenerateCapability(bool cloudCompatible) => new()
    {
        CapabilityId = "generate",
        DisplayName = "Generate Excel Stream",
        Icon = "📤",
        Color = "#185ABD",
        Category = "integration",
        CapabilityType = CapabilityType.Integration,
        SecurityLevel = SecurityLevel.High,
        HasInput = true,
        HasOutput = true,
        IsSideEffectFree = true,
        CloudCompatible = cloudCompatible,
        Description = "Generates base64-encoded .xlsx from the rows array in pipeline input (Sheet1).",
        Settings = new[]
        {
            new SettingDefinition
            {
                // Resolved by TabularRowsHelper.ResolveHeaders; generation fails only when this
                // yields null and the input has no rows.
                Name = "headers",
                Label = "Column Order (comma-separated, optional)",
                Type = "text",
            },
        },
        OutputsSchema = ExcelShared.GenerateOutputs,
    };
}
