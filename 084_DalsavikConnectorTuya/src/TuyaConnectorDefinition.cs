/*
 * Declares the metadata for the Tuya connector: its identity, display attributes and two
 * capability contracts, sendCommand and getStatus. Each contract lists the settings a node must
 * supply, with their UI input types and defaults, and an OutputsSchema describing the fields a
 * step returns. The setting names are the keys executors look up in node settings, so renaming one
 * here without changing the matching lookup leaves that value unread. The getStatus executor reads
 * deviceIp, deviceId, localKey and timeoutMs.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Tuya;

public sealed class TuyaConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// Same value as the ConnectorId reported by TuyaGetStatusExecutor; keep the two strings
    /// identical when renaming either.
    /// </summary>
    public override string ConnectorId => "tuya";
    public override string DisplayName => "Tuya Local";
    public override string Icon => "🟡";
    public override string Color => "#eab308";
    public override string Description => "Control Tuya / Smart Life devices directly over the local network using the Tuya local protocol (v3.3). Requires per-device local key.";

    /// <summary>
    /// Built as a collection expression inside an expression-bodied property, so each read of
    /// Capabilities creates new contract and setting objects. Default values are stored as strings
    /// even for number and toggle settings, so consumers must parse them, as the getStatus executor
    /// does for timeoutMs.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new CapabilityContract
        {
            // Marked SecurityLevel.High because it changes device state, while the read-only
            // getStatus below is Standard. Its dpIndex defaults to "20", the same DP that
            // getStatus reports as the on/off switch. The dpValue examples cover a boolean, a
            // number and an HSV object, and mergeInput is a toggle whose default is the string
            // "false".
            CapabilityId = "sendCommand",
            DisplayName = "Tuya Send Command",
            Icon = "⚡",
            Color = "#eab308",
            Category = "action",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.High,
            HasInput = true,
            HasOutput = true,
            Description = "Sends a DP (data point) command to a Tuya device on the local network. Changes device state (e.g. turn on, set brightness).",
            SupportedCapabilities = ["switch_on", "switch_off", "toggle", "set_brightness", "set_color_temp", "set_color"],
            Settings =
            [
                new SettingDefinition { Name = "deviceIp",    Label = "Device IP Address", Type = "text",     Required = true,  Placeholder = "192.168.1.100" },
                new SettingDefinition { Name = "deviceId",    Label = "Device ID (gwId)",  Type = "text",     Required = true,  Placeholder = "bf3a4d2e8f7c9d1a23" },
                new SettingDefinition { Name = "localKey",    Label = "Local Key (16 chars)", Type = "password", Required = true, IsSecret = true, Placeholder = "0123456789abcdef" },
                new SettingDefinition { Name = "dpIndex",     Label = "DP Index",   Type = "text", Required = true,  DefaultValue = "20",  Placeholder = "20" },
                new SettingDefinition { Name = "dpValue",     Label = "DP Value",   Type = "text", Required = true,  Placeholder = "true / false / 500 / {\"h\":120,\"s\":100,\"v\":100}" },
                new SettingDefinition { Name = "mergeInput",  Label = "Use pipeline input as DP value", Type = "toggle", DefaultValue = "false" }
            ],
            OutputsSchema = new Dictionary<string, object>
            {
                ["dps"]   = "object — data points returned by the device after command",
                ["ok"]    = "boolean — true when command was acknowledged",
                ["error"] = "string | null — error message if command failed"
            }
        },
        new CapabilityContract
        {
            CapabilityId = "getStatus",
            DisplayName = "Tuya Get Status",
            Icon = "📊",
            Color = "#eab308",
            Category = "action",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.Standard,
            HasInput = true,
            HasOutput = true,
            Description = "Reads the current DP (data point) values from a Tuya device on the local network. Read-only.",
            SupportedCapabilities = ["read_sensor", "telemetry_stream", "energy_monitor"],
            Settings =
            [
                new SettingDefinition { Name = "deviceIp",   Label = "Device IP Address", Type = "text",     Required = true, Placeholder = "192.168.1.100" },
                new SettingDefinition { Name = "deviceId",   Label = "Device ID (gwId)",  Type = "text",     Required = true, Placeholder = "bf3a4d2e8f7c9d1a23" },
                new SettingDefinition { Name = "localKey",   Label = "Local Key (16 chars)", Type = "password", Required = true, IsSecret = true, Placeholder = "0123456789abcdef" },
                new SettingDefinition { Name = "timeoutMs",  Label = "Timeout (ms)", Type = "number", DefaultValue = "5000" }
            ],
            OutputsSchema = new Dictionary<string, object>
            {
                ["dps"]       = "object — current data point values keyed by DP index",
                ["switch"]    = "boolean | null — DP 20: on/off state",
                ["brightness"] = "number | null — DP 22: brightness 10-1000",
                ["colorTemp"] = "number | null — DP 23: colour temperature 0-1000",
                ["colorHsv"]  = "string | null — DP 24: colour in HHHHSSSSVVVV hex format",
                ["ok"]        = "boolean — true when status was retrieved"
            }
        }
    ];
}
