/*
 * Defines a thermostat connector with three capabilities (set temperature, set HVAC mode, read
 * current climate) and the executor that carries out the set-temperature action against
 * brand-specific HTTP endpoints. The definition declares each capability's settings and output
 * schema, and the executor reads the same setting names from the node (brand, apiEndpoint,
 * apiToken, zoneId, temperature, durationMinutes), so the names must stay in step on both sides.
 * The executor lets a JSON object input override the configured temperature and returns canned
 * output in test mode. Otherwise it sends one PUT with a bearer token and maps failures through
 * FailHttp and FailUser.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using Dalsavik.Core.Connectors;
using Microsoft.Extensions.Logging;

namespace Dalsavik.Connector.Hospitality;

// ============================================================================
// ThermostatConnectorDefinition: smart heating/cooling control.
// Per-room temperature management for a multi-room property.
// Use cases: "room 301 temp → 22 °C while guest present; → 16 °C when checked out".
// ============================================================================
public sealed class ThermostatConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// This is the same string that SetTemperatureExecutor.ConnectorId returns, which pairs the
    /// executor with this definition.
    /// </summary>
    public override string ConnectorId => "thermostat";
    public override string DisplayName => "Thermostat";
    public override string Icon => "🌡️";
    public override string Color => "#ea580c";
    public override string Description =>
        "Control smart thermostats (Tado, Netatmo, Aqara) — set temperature, change HVAC mode, and read current room climate. Designed for per-room hospitality automation.";

    /// <summary>
    /// The getter builds a fresh array of contracts on every access, while the output schema
    /// dictionaries below are static and shared.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities
    {
        get
        {
            return new[]
            {
                new CapabilityContract
                {
                    // This id matches SetTemperatureExecutor.CapabilityId, and the setting names
                    // declared here are the keys that executor reads from node.Settings.
                    CapabilityId = "setTemperature",
                    DisplayName = "Set Temperature",
                    Icon = "🌡️",
                    Color = "#ea580c",
                    Category = "hospitality",
                    CapabilityType = CapabilityType.Action,
                    SecurityLevel = SecurityLevel.Low,
                    HasInput = true,
                    HasOutput = true,
                    Description = "Sets the target temperature for a specific zone/room on a smart thermostat.",
                    Settings = new[]
                    {
                        new SettingDefinition
                        {
                            // tado, netatmo and aqara are the explicit cases in the executor's URL
                            // switch; any other brand value would fall to its generic
                            // /zones/{id}/temperature route. This brand list is repeated in all
                            // three capabilities, so a new brand must be added to each copy.
                            Name = "brand", Label = "Thermostat Brand", Type = "select", DefaultValue = "tado",
                            Options = new List<SettingOption>(3)
                            {
                                new() { Value = "tado", Label = "Tado" },
                                new() { Value = "netatmo", Label = "Netatmo" },
                                new() { Value = "aqara", Label = "Aqara" },
                            }
                        },
                        new SettingDefinition { Name = "apiEndpoint", Label = "API Endpoint", Type = "text",
                            Required = true, Placeholder = "https://my.tado.com/api/v2 or local IP" },
                        new SettingDefinition { Name = "apiToken", Label = "API Token / OAuth", Type = "password",
                            IsSecret = true, Required = true },
                        new SettingDefinition { Name = "zoneId", Label = "Zone / Room ID", Type = "text",
                            Required = true },
                        new SettingDefinition { Name = "temperature", Label = "Target Temperature (°C)", Type = "number",
                            Required = true, DefaultValue = "21", Placeholder = "15-30" },
                        new SettingDefinition { Name = "durationMinutes", Label = "Duration (minutes, 0 = permanent)",
                            Type = "number", DefaultValue = "0" },
                    },
                    OutputsSchema = SetTempOutputs,
                },

                new CapabilityContract
                {
                    CapabilityId = "setMode",
                    DisplayName = "Set HVAC Mode",
                    Icon = "❄️",
                    Color = "#0284c7",
                    Category = "hospitality",
                    CapabilityType = CapabilityType.Action,
                    SecurityLevel = SecurityLevel.Low,
                    HasInput = true,
                    HasOutput = true,
                    Description = "Switches the thermostat to eco, comfort, away, or off mode for a specific zone.",
                    Settings = new[]
                    {
                        new SettingDefinition
                        {
                            Name = "brand", Label = "Thermostat Brand", Type = "select", DefaultValue = "tado",
                            Options = new List<SettingOption>(3)
                            {
                                new() { Value = "tado", Label = "Tado" },
                                new() { Value = "netatmo", Label = "Netatmo" },
                                new() { Value = "aqara", Label = "Aqara" },
                            }
                        },
                        new SettingDefinition { Name = "apiEndpoint", Label = "API Endpoint", Type = "text", Required = true },
                        new SettingDefinition { Name = "apiToken", Label = "API Token / OAuth", Type = "password",
                            IsSecret = true, Required = true },
                        new SettingDefinition { Name = "zoneId", Label = "Zone / Room ID", Type = "text", Required = true },
                        new SettingDefinition
                        {
                            Name = "mode", Label = "Mode", Type = "select", Required = true, DefaultValue = "comfort",
                            Options = new List<SettingOption>(4)
                            {
                                new() { Value = "eco", Label = "Eco (energy saving)" },
                                new() { Value = "comfort", Label = "Comfort (guest present)" },
                                new() { Value = "away", Label = "Away (unoccupied)" },
                                new() { Value = "off", Label = "Off" },
                            }
                        },
                    },
                    OutputsSchema = SetModeOutputs,
                },

                new CapabilityContract
                {
                    CapabilityId = "getCurrentClimate",
                    DisplayName = "Get Current Climate",
                    Icon = "📊",
                    Color = "#16a34a",
                    Category = "hospitality",
                    CapabilityType = CapabilityType.Action,
                    SecurityLevel = SecurityLevel.None,
                    HasInput = true,
                    HasOutput = true,
                    IsSideEffectFree = true,
                    Description = "Reads the current temperature, humidity, and HVAC state from a thermostat zone.",
                    Settings = new[]
                    {
                        new SettingDefinition
                        {
                            // getCurrentClimate is the only capability here marked
                            // side-effect-free with SecurityLevel None, and its settings only
                            // locate the zone (brand, endpoint, token, zone id) with no value to
                            // write.
                            Name = "brand", Label = "Thermostat Brand", Type = "select", DefaultValue = "tado",
                            Options = new List<SettingOption>(3)
                            {
                                new() { Value = "tado", Label = "Tado" },
                                new() { Value = "netatmo", Label = "Netatmo" },
                                new() { Value = "aqara", Label = "Aqara" },
                            }
                        },
                        new SettingDefinition { Name = "apiEndpoint", Label = "API Endpoint", Type = "text", Required = true },
                        new SettingDefinition { Name = "apiToken", Label = "API Token / OAuth", Type = "password",
                            IsSecret = true, Required = true },
                        new SettingDefinition { Name = "zoneId", Label = "Zone / Room ID", Type = "text", Required = true },
                    },
                    OutputsSchema = ClimateOutputs,
                },
            };
        }
    }

    /// <summary>
    /// Each schema maps an output field name to a readable "type — meaning" string, and the keys
    /// match the anonymous object that SetTemperatureExecutor returns: targetTemperature, zone,
    /// previousTarget and ok.
    /// </summary>
    private static readonly Dictionary<string, object?> SetTempOutputs = new()
    {
        ["targetTemperature"] = "number — temperature that was set (°C)",
        ["zone"] = "string — zone / room name",
        ["previousTarget"] = "number | null — previous target temperature",
        ["ok"] = "boolean — true if temperature was set",
    };

    /// <summary>
    /// The listed mode values match the Value entries of the setMode capability's mode setting, so
    /// the two lists change together.
    /// </summary>
    private static readonly Dictionary<string, object?> SetModeOutputs = new()
    {
        ["mode"] = "string — mode that was set: eco | comfort | away | off",
        ["zone"] = "string — zone / room name",
        ["previousMode"] = "string | null — previous mode",
        ["ok"] = "boolean — true if mode was set",
    };

    /// <summary>
    /// The types, nullability and the 0-100 humidity range are descriptive text only; nothing in
    /// these dictionaries checks them.
    /// </summary>
    private static readonly Dictionary<string, object?> ClimateOutputs = new()
    {
        ["temperature"] = "number | null — current room temperature (°C)",
        ["humidity"] = "number | null — current humidity (0-100 %)",
        ["targetTemp"] = "number | null — current target temperature",
        ["currentMode"] = "string — current HVAC mode",
        ["heatingActive"] = "boolean — true if heating is currently on",
        ["zone"] = "string — zone / room name",
        ["ok"] = "boolean — true if climate data was read",
    };
}

// ============================================================================
// SetTemperatureExecutor: set the target temperature for a zone.
// ============================================================================
public sealed class SetTemperatureExecutor : CapabilityExecutor
{
    public override string ConnectorId => "thermostat";
    public override string CapabilityId => "setTemperature";

    public override async System.Threading.Tasks.Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var settings = node.Settings;
        var brand = settings.GetValueOrDefault("brand")?.ToString() ?? "tado";
        var apiEndpoint = settings.GetValueOrDefault("apiEndpoint")?.ToString() ?? "";
        var apiToken = settings.GetValueOrDefault("apiToken")?.ToString() ?? "";
        // A missing brand falls back to tado, which matches the definition's default; endpoint,
        // token and zone default to empty strings.
        var zoneId = settings.GetValueOrDefault("zoneId")?.ToString() ?? "";
        // An unparseable temperature falls back to 21. The value is parsed with the invariant
        // culture, so "21.5" parses regardless of the server's decimal separator.
        var temperature = double.TryParse(settings.GetValueOrDefault("temperature")?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var temp) ? temp : 21.0;
        // An absent or non-integer duration becomes 0, which the request body below treats as a
        // permanent (MANUAL) setting.
        var duration = int.TryParse(settings.GetValueOrDefault("durationMinutes")?.ToString(), out var dur) ? dur : 0;

        // Support dynamic temperature from input (e.g. from a sensor or schedule)
        var inputValue = ResolveInput(node, ctx);
        // The input overrides the setting only when it is a JSON object with a numeric temperature
        // property; for example, input {"temperature": 19.5} with a setting of 22 sends 19.5,
        // while a bare number input leaves 22 in place.
        if (inputValue is JsonElement je)
        {
            if (je.ValueKind == JsonValueKind.Object
                && je.TryGetProperty("temperature", out var tempProp)
                && tempProp.TryGetDouble(out var dynamicTemp))
            {
                temperature = dynamicTemp;
            }
        }

        // Test mode runs after the input override, so its output shows the dynamic temperature; it
        // also comes before the endpoint check, so a test run succeeds with no endpoint set.
        if (ctx.ExecutionMode == Dalsavik.Core.Engine.ExecutionMode.Test)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { targetTemperature = temperature, zone = zoneId, previousTarget = (double?)null, ok = true, loggable = true });
        }

        // An empty or whitespace-only endpoint fails here before any request is built; token and
        // zone id are not checked.
        if (string.IsNullOrWhiteSpace(apiEndpoint))
        {
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "API Endpoint is required.");
        }

        try
        {
            // For tado with zone 3 this gives ".../zones/3/overlay"; the netatmo route has no zone
            // segment in the path.
            var url = brand switch
            {
                "tado" => apiEndpoint.TrimEnd('/') + "/zones/" + zoneId + "/overlay",
                "netatmo" => apiEndpoint.TrimEnd('/') + "/setthermpoint",
                "aqara" => apiEndpoint.TrimEnd('/') + "/devices/" + zoneId + "/temperature",
                _ => apiEndpoint.TrimEnd('/') + "/zones/" + zoneId + "/temperature",
            };

            var req = new HttpRequestMessage(HttpMethod.Put, url);
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + apiToken);
            // Every brand gets the same body. Both ternary branches are anonymous objects with the
            // same property names and types, so they share one type and the conditional compiles;
            // changing the shape of just one branch breaks that. A duration of 90 gives TIMER with
            // 5400 seconds, and 0 or a negative value gives MANUAL with 0.
            req.Content = JsonContent.Create(new
            {
                temperature = new { celsius = temperature },
                termination = duration > 0
                    ? new { type = "TIMER", durationInSeconds = duration * 60 }
                    : new { type = "MANUAL", durationInSeconds = 0 }
            });

            using var http = HospitalityHttp.Create(15);
            using var resp = await http.SendAsync(req, ct);
            var responseBody = await resp.Content.ReadAsStringAsync(ct);
            // The body is read before the status check so that FailHttp can be given the raw error
            // text.
            if (!resp.IsSuccessStatusCode)
            {
                return FailHttp(node, resp.StatusCode, responseBody,
                    HttpUserMessage(resp.StatusCode, "set the thermostat temperature"));
            }

            // Success echoes the temperature that was sent, reports previousTarget as null and
            // does not parse the response body.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { targetTemperature = temperature, zone = zoneId, previousTarget = (double?)null, ok = true });
        }
        catch (Exception ex)
        {
            // Network errors, cancellation and URL or content failures inside the try all become
            // this Warning-level user message.
            return FailUser(node, "Unable to set the thermostat temperature. Check device connection and settings.", ex, LogLevel.Warning);
        }
    }
}
