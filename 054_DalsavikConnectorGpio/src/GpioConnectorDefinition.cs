/*
 * Registers a GPIO device connector as fixed metadata: its identity, display attributes and one
 * trigger capability. The capability lists the settings a user fills in (pin, edge, pull mode,
 * debounce) and the output fields a run receives. No pin is read or watched here. Both the
 * connector and its capability are marked as not runnable in the cloud.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Gpio;

public sealed class GpioConnectorDefinition : DeviceConnectorDefinition
{
    public override string ConnectorId => "gpio";
    public override string DisplayName => "GPIO";
    public override string Icon => "📟";
    public override string Color => "#16a34a";
    public override string Description =>
        "Monitor GPIO pins on edge hardware (Raspberry Pi, Linux SBC). On-premises only — not available in Dalsavik Cloud.";
    /// <summary>
    /// The capability's CloudCompatible flag is false as well, so the connector and its only
    /// capability agree.
    /// </summary>
    public override bool SupportsCloudExecution => false;

    /// <summary>
    /// An expression-bodied property with a collection expression builds a new list and new
    /// contract objects on every read, so callers cannot rely on getting the same instance twice.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new CapabilityContract
        {
            // Only pin and edge are required. A missing pull mode falls back to "None" and a
            // missing debounce to "50", stored as a string even though its type is number. The
            // edge setting accepts "Both", but the output schema reports only Rising or Falling,
            // the transition that actually fired.
            CapabilityId = "edge",
            DisplayName = "GPIO Edge",
            Icon = "📟",
            Color = "#16a34a",
            Category = "trigger",
            CapabilityType = CapabilityType.Device,
            SecurityLevel = SecurityLevel.ExecuteOnly,
            HasInput = false,
            HasOutput = true,
            IsSideEffectFree = true,
            CloudCompatible = false,
            Description = "Starts the workflow when the configured GPIO pin transitions (rising/falling edge). On-premises only.",
            Settings =
            [
                new SettingDefinition { Name = "pin", Label = "GPIO Pin", Type = "number", Required = true },
                new SettingDefinition
                {
                    Name = "edge", Label = "Edge", Type = "select", Required = true, DefaultValue = "Both",
                    Options = [
                        new SettingOption { Value = "Rising",  Label = "Rising" },
                        new SettingOption { Value = "Falling", Label = "Falling" },
                        new SettingOption { Value = "Both",    Label = "Rising or Falling" },
                    ],
                },
                new SettingDefinition
                {
                    Name = "pullMode", Label = "Pull Mode", Type = "select", DefaultValue = "None",
                    Options = [
                        new SettingOption { Value = "None",     Label = "None" },
                        new SettingOption { Value = "PullUp",   Label = "Pull Up" },
                        new SettingOption { Value = "PullDown", Label = "Pull Down" },
                    ],
                },
                new SettingDefinition { Name = "debounceMs", Label = "Debounce (ms)", Type = "number", DefaultValue = "50" },
            ],
            OutputsSchema = new Dictionary<string, object>
            {
                ["pin"]       = "number — GPIO pin that triggered the run",
                ["edge"]      = "string — Rising or Falling",
                ["timestamp"] = "string — ISO-8601 timestamp of the event",
            },
        },
    ];
}
