/*
 * Describes an energy-meter connector to the engine as static metadata: identity and display
 * fields, plus three capability contracts for reading instantaneous power, reading cumulative
 * energy and checking a power threshold. Each contract lists the settings that a node of that
 * capability exposes, with string defaults and select options. Each contract also points at one of
 * three static dictionaries that describe its output fields. Nothing here talks to a meter;
 * executors such as GetPowerConsumptionExecutor report the same connector and capability id
 * strings and do the reading.
 */
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.Hospitality;

/// <summary>
/// Energy meter connector manifest definition.
/// Supports Shelly EM and Sonoff Pow meters.
/// </summary>
public sealed class EnergyMeterConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// GetPowerConsumptionExecutor reports this same ConnectorId string, so a rename here has to be
    /// made in the executors as well.
    /// </summary>
    public override string ConnectorId => "energyMeter";
    public override string DisplayName => "Energy Meter";
    public override string Icon => "⚡";
    public override string Color => "#eab308";
    public override string Description =>
        "Monitor energy consumption from smart meters (Shelly EM, Sonoff Pow). " +
        "Read real-time power, cumulative energy, and detect anomalies via configurable thresholds.";

    // ─── Output field descriptions per capability ────────────────────────
    private static readonly Dictionary<string, object> PowerOutputs = new()
    {
        ["power"]       = "number — current power consumption in watts (W)",
        ["voltage"]     = "number | null — current voltage (V)",
        ["current"]     = "number | null — current amperage (A)",
        ["channel"]     = "string — meter channel identifier",
        ["timestamp"]   = "string — ISO 8601 reading timestamp",
        ["ok"]          = "boolean — true if reading was successful"
    };

    /// <summary>
    /// Output schemas map each output field name to a readable type and meaning; values are typed
    /// object but every entry holds a string. Like PowerOutputs, this dictionary is static, so
    /// every contract built by Capabilities references the same instance. Changing an entry changes
    /// the schema of every contract that uses it. It pairs with the periodHours setting of
    /// getTotalEnergy, whose default of 0 means the total, per its label.
    /// </summary>
    private static readonly Dictionary<string, object> EnergyOutputs = new()
    {
        ["totalEnergy"]    = "number — cumulative energy in kWh",
        ["periodEnergy"]   = "number | null — energy in kWh for the requested period",
        ["periodStart"]    = "string | null — ISO 8601 period start",
        ["periodEnd"]      = "string | null — ISO 8601 period end",
        ["averagePower"]   = "number | null — average power during period (W)",
        ["channel"]        = "string — meter channel identifier",
        ["ok"]             = "boolean — true if reading was successful"
    };

    /// <summary>
    /// The power and threshold fields are both in watts, the same unit as the required threshold
    /// setting of checkPowerThreshold, which defaults to 5000. durationMinutes defaults to 0, which
    /// its placeholder describes as an instant alert.
    /// </summary>
    private static readonly Dictionary<string, object> ThresholdOutputs = new()
    {
        ["exceeded"]        = "boolean — true if current power exceeds the threshold",
        ["power"]           = "number — current power reading (W)",
        ["threshold"]       = "number — configured threshold (W)",
        ["duration"]        = "number | null — minutes the threshold has been exceeded continuously",
        ["ok"]              = "boolean — true if check completed"
    };

    /// <summary>
    /// Expression-bodied, so every read builds a fresh array of three new contracts with fresh
    /// setting arrays; only the output dictionaries are shared. The first four settings (brand,
    /// address, protocol, channel) are repeated verbatim in each contract, so a change to one of
    /// them, such as a new brand option, must be copied to all three. Defaults are strings even for
    /// number-typed settings; the power executor parses channel with int.TryParse and falls back to
    /// 0.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities => new[]
    {
        // ─── getPowerConsumption (Sensor) ──────────────────────────────────
        new CapabilityContract
        {
            // getPowerConsumption is the CapabilityId that GetPowerConsumptionExecutor returns, so
            // the two strings must stay equal. Unlike the other two contracts, only this one gives
            // the deviceAddress setting a placeholder.
            CapabilityId = "getPowerConsumption",
            DisplayName = "Get Power Consumption",
            Icon = "⚡",
            Color = "#eab308",
            Category = "hospitality",
            CapabilityType = CapabilityType.Sensor,
            SecurityLevel = SecurityLevel.None,
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = true,
            Description = "Reads the current instantaneous power consumption from an energy meter.",
            SupportedCapabilities = new List<string> { "energy_monitor", "read_sensor" },
            Settings = new[]
            {
                new SettingDefinition { Name = "meterBrand", Label = "Meter Brand", Type = "select", DefaultValue = "shelly",
                    Options = new List<SettingOption> { new() { Value = "shelly", Label = "Shelly EM" }, new() { Value = "sonoff", Label = "Sonoff Pow" } } },
                new SettingDefinition { Name = "deviceAddress", Label = "Device IP / MQTT Topic", Type = "text", Required = true, Placeholder = "192.168.1.x or shellies/shellyem-xxx/emeter/0" },
                new SettingDefinition { Name = "protocol", Label = "Protocol", Type = "select", DefaultValue = "http", Options = new List<SettingOption> { new() { Value = "http", Label = "HTTP (local API)" }, new() { Value = "mqtt", Label = "MQTT" } } },
                new SettingDefinition { Name = "channel", Label = "Channel", Type = "number", DefaultValue = "0" },
            },
            OutputsSchema = PowerOutputs
        },

        // ─── getTotalEnergy (Sensor) ───────────────────────────────────────
        new CapabilityContract
        {
            CapabilityId = "getTotalEnergy",
            DisplayName = "Get Total Energy",
            Icon = "📈",
            Color = "#16a34a",
            Category = "hospitality",
            CapabilityType = CapabilityType.Sensor,
            SecurityLevel = SecurityLevel.None,
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = true,
            Description = "Reads cumulative energy consumption (kWh) from an energy meter, optionally for a specific period.",
            SupportedCapabilities = new List<string> { "energy_monitor" },
            Settings = new[]
            {
                new SettingDefinition { Name = "meterBrand", Label = "Meter Brand", Type = "select", DefaultValue = "shelly",
                    Options = new List<SettingOption> { new() { Value = "shelly", Label = "Shelly EM" }, new() { Value = "sonoff", Label = "Sonoff Pow" } } },
                new SettingDefinition { Name = "deviceAddress", Label = "Device IP / MQTT Topic", Type = "text", Required = true },
                new SettingDefinition { Name = "protocol", Label = "Protocol", Type = "select", DefaultValue = "http", Options = new List<SettingOption> { new() { Value = "http", Label = "HTTP (local API)" }, new() { Value = "mqtt", Label = "MQTT" } } },
                new SettingDefinition { Name = "channel", Label = "Channel", Type = "number", DefaultValue = "0" },
                new SettingDefinition { Name = "periodHours", Label = "Period (hours, 0 = total)", Type = "number", DefaultValue = "0" },
            },
            OutputsSchema = EnergyOutputs
        },

        // ─── checkPowerThreshold (Action) ──────────────────────────────────
        new CapabilityContract
        {
            CapabilityId = "checkPowerThreshold",
            DisplayName = "Check Power Threshold",
            Icon = "🚨",
            Color = "#dc2626",
            Category = "hospitality",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.None,
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = true,
            Description = "Checks if current power consumption exceeds a configurable threshold. Blocks downstream if below threshold. Used for energy anomaly detection.",
            Settings = new[]
            {
                new SettingDefinition { Name = "meterBrand", Label = "Meter Brand", Type = "select", DefaultValue = "shelly",
                    Options = new List<SettingOption> { new() { Value = "shelly", Label = "Shelly EM" }, new() { Value = "sonoff", Label = "Sonoff Pow" } } },
                new SettingDefinition { Name = "deviceAddress", Label = "Device IP / MQTT Topic", Type = "text", Required = true },
                new SettingDefinition { Name = "protocol", Label = "Protocol", Type = "select", DefaultValue = "http", Options = new List<SettingOption> { new() { Value = "http", Label = "HTTP (local API)" }, new() { Value = "mqtt", Label = "MQTT" } } },
                new SettingDefinition { Name = "channel", Label = "Channel", Type = "number", DefaultValue = "0" },
                new SettingDefinition { Name = "threshold", Label = "Threshold (W)", Type = "number", Required = true, DefaultValue = "5000", Placeholder = "Watts" },
                new SettingDefinition { Name = "durationMinutes", Label = "Min Duration (minutes)", Type = "number", DefaultValue = "0", Placeholder = "0 = instant alert" }
            },
            OutputsSchema = ThresholdOutputs
        }
    };
}
