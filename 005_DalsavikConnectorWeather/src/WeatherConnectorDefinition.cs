/*
 * Declares the metadata for a weather connector as fixed values: identity, presentation strings, a
 * cloud-execution flag and a single capability with its settings and output schema. Nothing here
 * fetches weather. Each property only returns constants or freshly built objects, and the
 * descriptive strings record the behaviour that the capability promises.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Weather
{
    /// <summary>
    /// Weather Connector — exposes a read-only weather sensor that fetches current conditions
    /// from an external weather API and returns structured context variables downstream.
    /// </summary>
    public sealed class WeatherConnectorDefinition : DeviceConnectorDefinition
    {
        /// <summary>
        /// The identifier is lower-case and separate from the human-readable DisplayName. Icon and
        /// Color below are presentation strings only.
        /// </summary>
        public override string ConnectorId => "weather";
        public override string DisplayName => "Weather API";
        public override string Icon => "🌤";
        /// <summary>
        /// The hex RGB string is repeated on the capability, so the connector and its one
        /// capability share a colour. Changing one does not change the other.
        /// </summary>
        public override string Color => "#0369a1";
        /// <summary>
        /// Two string literals joined with + form one description. Because both are constants, the
        /// joined value is the same on every read.
        /// </summary>
        public override string Description =>
            "Fetches current weather conditions from an external weather API and exposes them as structured context variables for downstream Condition nodes. " +
            "Acts as a virtual read-only weather sensor — produces data, not decisions.";
        /// <summary>
        /// A fixed true value, not computed from settings or provider choice.
        /// </summary>
        public override bool SupportsCloudExecution => true;

        /// <summary>
        /// This is expression-bodied, so every read allocates a new array with new settings, option
        /// lists and schema dictionary. A caller that changes the result does not affect the next
        /// read. The array always holds exactly one contract.
        /// </summary>
        public override IReadOnlyList<CapabilityContract> Capabilities => new CapabilityContract[]
        {
            new CapabilityContract
            {
                // "current" is marked as taking input, producing output and having no side
                // effects, and it is tagged with two supported capability names. Its OutputsSchema
                // maps dotted variable names to plain description strings rather than type
                // objects. Those strings say the numeric fields may be null, while isRaining,
                // condition and status are always present.
                CapabilityId = "current",
                DisplayName = "Get Current Weather",
                Icon = "🌤",
                Color = "#0369a1",
                Category = "action",
                CapabilityType = CapabilityType.Internal,
                SecurityLevel = SecurityLevel.Standard,
                HasInput = true,
                HasOutput = true,
                IsSideEffectFree = true,
                Description = "Calls a weather API and returns structured weather data (temperature, humidity, wind speed, precipitation, condition). " +
                    "On failure the output still contains a valid envelope with status='unavailable', so downstream Conditions can react deterministically.",
                SupportedCapabilities = new List<string> { "read_sensor", "telemetry_stream" },
                Settings = new[]
                {
                    new SettingDefinition
                    {
                        // Location is the only setting marked Required. The others rely on
                        // defaults or may stay empty. Provider defaults to "open-meteo" and units
                        // to "celsius". The API key is flagged IsSecret and shown as a password
                        // field. The timeout default is the string "10000" even though its Type is
                        // "number".
                        Name = "location",
                        Label = "Location (city or lat,lon)",
                        Type = "text",
                        Required = true,
                        Placeholder = "London  or  51.5,-0.1"
                    },
                    new SettingDefinition
                    {
                        Name = "provider",
                        Label = "Weather Provider",
                        Type = "select",
                        DefaultValue = "open-meteo",
                        Options = new List<SettingOption>
                        {
                            new SettingOption { Value = "open-meteo",          Label = "Open-Meteo (free, no key)" },
                            new SettingOption { Value = "openweathermap",       Label = "OpenWeatherMap (API key required)" },
                            new SettingOption { Value = "weatherapi",           Label = "WeatherAPI.com (API key required)" }
                        }
                    },
                    new SettingDefinition
                    {
                        Name = "apiKey",
                        Label = "API Key (if required)",
                        Type = "password",
                        IsSecret = true,
                        Placeholder = "Leave empty for Open-Meteo"
                    },
                    new SettingDefinition
                    {
                        Name = "units",
                        Label = "Temperature Units",
                        Type = "select",
                        DefaultValue = "celsius",
                        Options = new List<SettingOption>
                        {
                            new SettingOption { Value = "celsius",    Label = "Celsius (°C)" },
                            new SettingOption { Value = "fahrenheit", Label = "Fahrenheit (°F)" }
                        }
                    },
                    new SettingDefinition
                    {
                        Name = "timeoutMs",
                        Label = "Timeout (ms)",
                        Type = "number",
                        DefaultValue = "10000"
                    },
                    new SettingDefinition
                    {
                        Name = "baseUrl",
                        Label = "API Base URL (optional)",
                        Type = "text",
                        Placeholder = "Leave empty for the provider's own address"
                    }
                },
                OutputsSchema = new Dictionary<string, object?>
                {
                    { "weather.temperature",         "number | null — air temperature in configured units" },
                    { "weather.humidity",             "number | null — relative humidity 0–100 %" },
                    { "weather.windSpeed",            "number | null — wind speed in km/h" },
                    { "weather.precipitationAmount",  "number | null — precipitation in mm" },
                    { "weather.isRaining",            "boolean — true when precipitation > 0 or condition is rain/snow" },
                    { "weather.condition",            "string — 'rain' | 'snow' | 'clear' | 'cloudy' | 'unknown'" },
                    { "weather.status",               "string — 'ok' | 'unavailable' | 'partial'" }
                }
            }
        };
    }
}
