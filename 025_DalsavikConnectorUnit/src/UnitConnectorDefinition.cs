/*
 * Describes the "unit" connector as six transform capabilities with no side effects. Five of them
 * convert a value within a fixed unit family, and one applies a user formula to the value. Each
 * capability declares the settings a node supplies and the output keys it reports, but no
 * conversion happens here. The five unit capabilities get their settings and output schema from
 * three private builders, so editing a builder changes all five at once. UnitConversionHelpers
 * reads the settings by name ("precision", for example), so renaming a setting here breaks that
 * lookup.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Unit;

/// <summary>
/// Sealed subclass that only overrides DeviceConnectorDefinition members with fixed values and
/// holds no state of its own.
/// </summary>
public sealed class UnitConnectorDefinition : DeviceConnectorDefinition
{
    public override string ConnectorId   => "unit";
    public override string DisplayName   => "Unit Converter";
    public override string Icon          => "🔄";
    public override string Color         => "#0ea5e9";
    public override string Description   => "Convert between units of temperature, pressure, weight, length, volume, or any custom formula.";
    /// <summary>
    /// Each capability below also sets CloudCompatible = true, which agrees with this
    /// connector-level flag.
    /// </summary>
    public override bool   SupportsCloudExecution => true;

    /// <summary>
    /// Because the property is expression-bodied, every read builds a new list with new capability
    /// objects, so no caller can change a shared instance.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new()
        {
            // Settings for each unit capability join ValueSetting and FromToSettings with spreads,
            // giving value, from, to and precision in that order. The unit list passed in only
            // fills help text; actual unit checking happens in the Normalize methods of
            // UnitConversionHelpers.
            CapabilityId = "convertTemperature", DisplayName = "Convert Temperature",
            Icon = "🌡️", Color = "#0ea5e9", Category = "transform",
            CapabilityType = CapabilityType.Transform, SecurityLevel = SecurityLevel.None,
            HasInput = true, HasOutput = true, IsSideEffectFree = true, CloudCompatible = true,
            Description = "Converts a temperature value between Celsius, Fahrenheit and Kelvin.",
            Settings = [.. ValueSetting(), .. FromToSettings("celsius, fahrenheit, kelvin")],
            OutputsSchema = OutputSchema()
        },
        new()
        {
            CapabilityId = "convertPressure", DisplayName = "Convert Pressure",
            Icon = "🔩", Color = "#0ea5e9", Category = "transform",
            CapabilityType = CapabilityType.Transform, SecurityLevel = SecurityLevel.None,
            HasInput = true, HasOutput = true, IsSideEffectFree = true, CloudCompatible = true,
            Description = "Converts a pressure value between bar, psi and kPa.",
            Settings = [.. ValueSetting(), .. FromToSettings("bar, psi, kPa")],
            OutputsSchema = OutputSchema()
        },
        new()
        {
            CapabilityId = "convertWeight", DisplayName = "Convert Weight",
            Icon = "⚖️", Color = "#0ea5e9", Category = "transform",
            CapabilityType = CapabilityType.Transform, SecurityLevel = SecurityLevel.None,
            HasInput = true, HasOutput = true, IsSideEffectFree = true, CloudCompatible = true,
            Description = "Converts a weight value between kg, g and lb.",
            Settings = [.. ValueSetting(), .. FromToSettings("kg, g, lb")],
            OutputsSchema = OutputSchema()
        },
        new()
        {
            CapabilityId = "convertLength", DisplayName = "Convert Length",
            Icon = "📏", Color = "#0ea5e9", Category = "transform",
            CapabilityType = CapabilityType.Transform, SecurityLevel = SecurityLevel.None,
            HasInput = true, HasOutput = true, IsSideEffectFree = true, CloudCompatible = true,
            Description = "Converts a length value between m, cm, mm, inch and feet.",
            Settings = [.. ValueSetting(), .. FromToSettings("m, cm, mm, inch, feet")],
            OutputsSchema = OutputSchema()
        },
        new()
        {
            CapabilityId = "convertVolume", DisplayName = "Convert Volume",
            Icon = "🧪", Color = "#0ea5e9", Category = "transform",
            CapabilityType = CapabilityType.Transform, SecurityLevel = SecurityLevel.None,
            HasInput = true, HasOutput = true, IsSideEffectFree = true, CloudCompatible = true,
            Description = "Converts a volume value between L, mL, gallon and m³.",
            Settings = [.. ValueSetting(), .. FromToSettings("L, mL, gallon, m3")],
            OutputsSchema = OutputSchema()
        },
        new()
        {
            CapabilityId = "convertGeneric", DisplayName = "Convert (Custom Formula)",
            Icon = "🧮", Color = "#0ea5e9", Category = "transform",
            CapabilityType = CapabilityType.Transform, SecurityLevel = SecurityLevel.None,
            HasInput = true, HasOutput = true, IsSideEffectFree = true, CloudCompatible = true,
            Description = "Applies any mathematical formula to a value. Use 'x' as the input variable.",
            Settings =
            [
                new SettingDefinition { Name = "value", Label = "Value", Type = "number", Required = true },
                new SettingDefinition { Name = "formula", Label = "Formula", Type = "text", Required = true, Placeholder = "x * 3.28084", HelpText = "Math expression using 'x' as the input. Supports +, -, *, /, (, ) and numeric literals." },
                new SettingDefinition { Name = "precision", Label = "Decimal Precision", Type = "number", DefaultValue = "6" }
            ],
            OutputsSchema = new Dictionary<string, object>
            {
                ["ok"]         = "boolean — true when conversion succeeded",
                ["result"]     = "number  — computed value",
                ["formula"]    = "string  — the formula used",
                ["inputValue"] = "number  — original input value"
            }
        }
    ];

    /// <summary>
    /// Returns a one-element collection so it can be spread into each capability's Settings, and it
    /// creates a new SettingDefinition on every call, so no two capabilities share the object.
    /// </summary>
    private static IEnumerable<SettingDefinition> ValueSetting() =>
    [
        new() { Name = "value", Label = "Value", Type = "number", Required = true },
    ];

    /// <summary>
    /// The validUnits text is inserted verbatim into both help texts. The precision default of "6"
    /// matches the fallback in ParsePrecision, and unit capabilities get precision only from this
    /// method, while convertGeneric declares its own copy.
    /// </summary>
    private static IEnumerable<SettingDefinition> FromToSettings(string validUnits) =>
    [
        new() { Name = "from", Label = "From", Type = "text", Required = true, HelpText = $"Source unit. Valid values: {validUnits}." },
        new() { Name = "to",   Label = "To",   Type = "text", Required = true, HelpText = $"Target unit. Valid values: {validUnits}." },
        new() { Name = "precision", Label = "Decimal Precision", Type = "number", DefaultValue = "6" }
    ];

    /// <summary>
    /// Keys map to readable type-and-meaning strings, not to values; convertGeneric uses its own
    /// schema, with "formula" in place of "from" and "to".
    /// </summary>
    private static Dictionary<string, object> OutputSchema() => new()
    {
        ["ok"]         = "boolean — true when conversion succeeded",
        ["result"]     = "number  — converted value",
        ["from"]       = "string  — source unit",
        ["to"]         = "string  — target unit",
        ["inputValue"] = "number  — original input value"
    };
}
