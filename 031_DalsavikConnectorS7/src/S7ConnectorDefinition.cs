/**
 * Dalsavik openflow — module S7ConnectorDefinition
 *
 * Role: Siemens S7 connector definition (s7)
 *   + readTag and writeTag (category integration)
 * Exports: S7ConnectorDefinition
 * Depends on: Dalsavik.Core.Connectors
 *
 * Security:  the descriptor is the source of truth — readTag declares
 *            SideEffectFree = true; writeTag omits it and sets
 *            SecurityLevel = DangerousWrite so the engine triggers
 *            approval-required in non-draft mode.
 *            PLC IP, rack and slot are connection-level settings.
 *            address is in both definitions as NodeSetting (operator-supplied
 *            sensor config, classification:normal).
 *            value in writeTag is operator-supplied non-credential
 *            (classification:normal). No credentials are exposed in any
 *            SettingDefinition field.
 */

using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.S7;

/// <summary>
/// Declares the Siemens S7 connector — what it is, its connection settings,
/// and its two capabilities (readTag and writeTag).
/// Read and write both map to the "integration" category.
/// </summary>
public sealed class S7ConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// Both executors return this same connector id and the capability ids below. Keep them in
    /// step, or a capability has no matching executor.
    /// </summary>
    public override string ConnectorId => "s7";
    public override string DisplayName => "Siemens S7 PLC";
    public override string Icon => "🏭";
    public override string Color => "#009999";
    public override string Description =>
        "Read and write tags on a Siemens S7 PLC over the S7comm protocol.";
    /// <summary>
    /// Both capabilities also set CloudCompatible = false. The executors connect straight to the
    /// host IP from the process that runs the step.
    /// </summary>
    public override bool SupportsCloudExecution => false;

    /// <summary>
    /// PLC IP address, rack, slot and CPU type are the inputs needed to
    /// establish an S7 PLC connection — one value per setting.
    /// Credentials are never exposed as plain-text Settings.
    /// </summary>
    private static readonly SettingDefinition[] ConnectionSettings =
    [
        new SettingDefinition
        {
            // Only host is Required. Rack and slot fall back to 0 and 1, and both executors use
            // the same fallbacks when the setting is absent or not an integer. The cpuType option
            // values must match the cases in S7SettingsMapper.ParseCpuType. Any other value
            // becomes S71200, which is also the default.
            Name = "host",
            Label = "PLC IP Address",
            Type = "text",
            Required = true
        },
        new SettingDefinition
        {
            Name = "rack",
            Label = "Rack",
            Type = "number",
            DefaultValue = "0"
        },
        new SettingDefinition
        {
            Name = "slot",
            Label = "Slot",
            Type = "number",
            DefaultValue = "1"
        },
        new SettingDefinition
        {
            Name = "cpuType",
            Label = "CPU Type",
            Type = "select",
            DefaultValue = "S71200",
            Options =
            [
                new SettingOption { Value = "S7200", Label = "S7-200" },
                new SettingOption { Value = "S7300", Label = "S7-300" },
                new SettingOption { Value = "S7400", Label = "S7-400" },
                new SettingOption { Value = "S71200", Label = "S7-1200" },
                new SettingOption { Value = "S71500", Label = "S7-1500" }
            ]
        }
    ];

    /// <summary>
    /// address and dataType are operator-supplied per-capability settings
    /// (non-credential, classification:normal).
    /// </summary>
    private static readonly SettingDefinition[] AddressSettings =
    [
        new SettingDefinition
        {
            // address is free text here. The executors reject it only when it is empty or
            // whitespace. The dataType option values are the exact strings both executors switch
            // on, so labels may change but values may not. "real" is both the default and the
            // executors' fallback.
            Name = "address",
            Label = "Address",
            Type = "text",
            Required = true
        },
        new SettingDefinition
        {
            Name = "dataType",
            Label = "Data Type",
            Type = "select",
            DefaultValue = "real",
            Options =
            [
                new SettingOption { Value = "bool", Label = "Bool" },
                new SettingOption { Value = "byte", Label = "Byte" },
                new SettingOption { Value = "int", Label = "Int" },
                new SettingOption { Value = "dword", Label = "DWord" },
                new SettingOption { Value = "real", Label = "Real" },
                new SettingOption { Value = "string", Label = "String" }
            ]
        }
    ];

    /// <summary>
    /// Two capabilities:
    ///   readTag  (SideEffectFree = true) — safe, no side effects.
    ///   writeTag (SideEffectFree = false, SecurityLevel = DangerousWrite)
    ///            — writes a value to a PLC tag, a physical-world change.
    ///
    /// Both map to the "integration" category.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new CapabilityContract
        {
            // This is expression-bodied, so every read builds a new list. readTag is Autonomous
            // and side-effect-free. writeTag is DangerousWrite and adds a required "value" setting
            // after the shared connection and address settings.
            CapabilityId = "readTag",
            DisplayName = "Read Tag",
            Icon = "📖",
            Color = "#009999",
            Category = "integration",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.Autonomous,
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = true,
            CloudCompatible = false,
            Description = "Reads a single tag value from a Siemens S7 PLC (e.g. DB1.DBD0, M0.0, I0.1).",
            Settings = [.. ConnectionSettings, .. AddressSettings],
            OutputsSchema = new Dictionary<string, object?>
            {
                ["ok"] = "boolean — success flag",
                ["value"] = "string — value read, formatted per dataType",
                ["address"] = "string — address that was read"
            }
        },
        new CapabilityContract
        {
            CapabilityId = "writeTag",
            DisplayName = "Write Tag",
            Icon = "✍️",
            Color = "#009999",
            Category = "integration",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.DangerousWrite,
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = false,
            CloudCompatible = false,
            Description = "Writes a value to a tag on a Siemens S7 PLC. Irreversible physical side effect — requires approval.",
            Settings =
            [
                .. ConnectionSettings,
                .. AddressSettings,
                new SettingDefinition
                {
                    Name = "value",
                    Label = "Value",
                    Type = "text",
                    Required = true
                }
            ],
            OutputsSchema = new Dictionary<string, object?>
            {
                ["ok"] = "boolean — success flag",
                ["result"] = "string — operation result"
            }
        }
    ];
}
