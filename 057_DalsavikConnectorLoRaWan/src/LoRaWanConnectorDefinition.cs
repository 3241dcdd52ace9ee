/*
 * Declares the LoRaWAN connector to the platform: its identity and look, cloud support, and two
 * capabilities. One is a side-effect-free uplink decoder and the other an elevated downlink
 * action. Each capability carries the settings a user fills in and a schema of the keys its output
 * holds. The downlink capability's settings are built by joining two private lists, connection
 * settings first and per-message settings after. The decode capability declares its single
 * provider setting inline. Nothing here executes anything; it is static description read by the
 * framework.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.LoRaWan;

public sealed class LoRaWanConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// Same "lorawan" value that LoRaWanDecodeExecutor returns as its ConnectorId, so the two stay
    /// matched only while both strings agree.
    /// </summary>
    public override string ConnectorId => "lorawan";
    public override string DisplayName => "LoRaWAN";
    public override string Icon => "📡";
    /// <summary>
    /// Reused by the decode capability through Color = Color, so changing it here recolours that
    /// capability too, while the downlink capability sets its own colour.
    /// </summary>
    public override string Color => "#2563eb";
    public override string Description => "Decode TTN and ChirpStack uplink payloads and queue LoRaWAN downlinks.";
    public override bool SupportsCloudExecution => true;

    /// <summary>
    /// Expression-bodied, so every read builds new contract and setting instances rather than
    /// returning a stored list.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new CapabilityContract
        {
            // Matches LoRaWanDecodeExecutor.CapabilityId, and renaming one without the other
            // breaks that match.
            CapabilityId    = "decode",
            DisplayName     = "Decode Uplink",
            Icon            = "📥",
            Color           = Color,
            Category        = "integration",
            CapabilityType  = CapabilityType.Adapter,
            SecurityLevel   = SecurityLevel.Standard,
            HasInput        = true,
            HasOutput       = true,
            IsSideEffectFree = true,
            CloudCompatible = true,
            Description     = "Normalizes TTN v3 or ChirpStack uplink JSON (webhook or MQTT) into devEui, fPort, payload, RSSI/SNR.",
            Settings =
            [
                new SettingDefinition
                {
                    // The decode-side provider allows "auto" and defaults to it, letting the
                    // executor choose the provider from the uplink JSON itself. The downlink
                    // provider setting below reuses the name "provider" but offers no auto option
                    // and defaults to "ttn".
                    Name = "provider", Label = "Network Server", Type = "select", DefaultValue = "auto",
                    Options =
                    [
                        new SettingOption { Value = "auto",       Label = "Auto-detect" },
                        new SettingOption { Value = "ttn",        Label = "The Things Network (TTN v3)" },
                        new SettingOption { Value = "chirpstack", Label = "ChirpStack" }
                    ]
                }
            ],
            OutputsSchema = new Dictionary<string, object?>
            {
                ["ok"]            = "boolean",
                ["provider"]      = "string — ttn or chirpstack",
                ["devEui"]        = "string",
                ["deviceId"]      = "string",
                ["applicationId"] = "string",
                ["fPort"]         = "number?",
                ["frmPayload"]    = "string — base64 raw payload",
                ["decodedPayload"]= "object? — decoded application payload",
                ["rssi"]          = "number?",
                ["snr"]           = "number?",
                ["frequency"]     = "string?",
                ["receivedAt"]    = "string — ISO-8601"
            }
        },
        new CapabilityContract
        {
            CapabilityId    = "downlink",
            DisplayName     = "Send Downlink",
            Icon            = "📤",
            Color           = "#1d4ed8",
            Category        = "integration",
            CapabilityType  = CapabilityType.Action,
            SecurityLevel   = SecurityLevel.Elevated,
            HasInput        = true,
            HasOutput       = true,
            IsSideEffectFree = false,
            CloudCompatible = true,
            Description     = "Queues a LoRaWAN downlink via TTN HTTP API or MQTT (TTN / ChirpStack topic formats).",
            Settings        = ConnectionSettings().Concat(DownlinkSettings()).ToList(),
            OutputsSchema = new Dictionary<string, object?>
            {
                ["ok"]          = "boolean",
                ["provider"]    = "string",
                ["deviceId"]    = "string",
                ["devEui"]      = "string",
                ["fPort"]       = "number",
                ["topic"]       = "string? — MQTT topic when transport=mqtt",
                ["url"]         = "string? — HTTP URL when transport=ttnHttp",
                ["sentAt"]      = "datetime"
            }
        }
    ];

    /// <summary>
    /// Settings for both transports in one list. Going by their labels, applicationId, tenantId,
    /// clusterHost and apiKey belong to the TTN HTTP path, and host, port, username and useTls to
    /// MQTT. apiKey doubles as the MQTT password and is marked secret. Defaults are strings even
    /// for number and toggle fields, e.g. port "1883" and useTls "false".
    /// </summary>
    private static IEnumerable<SettingDefinition> ConnectionSettings() =>
    [
        new SettingDefinition
        {
            Name = "provider", Label = "Network Server", Type = "select", DefaultValue = "ttn",
            Options =
            [
                new SettingOption { Value = "ttn",        Label = "The Things Network (TTN v3)" },
                new SettingOption { Value = "chirpstack", Label = "ChirpStack" }
            ]
        },
        new SettingDefinition
        {
            Name = "transport", Label = "Transport", Type = "select", DefaultValue = "ttnHttp",
            Options =
            [
                new SettingOption { Value = "ttnHttp", Label = "TTN HTTP API (cloud-friendly)" },
                new SettingOption { Value = "mqtt",    Label = "MQTT downlink topic" }
            ]
        },
        new SettingDefinition { Name = "applicationId", Label = "Application ID", Type = "text", Required = true, Placeholder = "my-app" },
        new SettingDefinition { Name = "tenantId", Label = "TTN Tenant ID", Type = "text", DefaultValue = "ttn", Placeholder = "ttn" },
        new SettingDefinition { Name = "clusterHost", Label = "TTN Cluster Host", Type = "text", DefaultValue = "eu1.cloud.thethings.network" },
        new SettingDefinition { Name = "apiKey", Label = "TTN API Key / MQTT Password", Type = "password", IsSecret = true },
        new SettingDefinition { Name = "host", Label = "MQTT Broker Host", Type = "text", DefaultValue = "localhost" },
        new SettingDefinition { Name = "port", Label = "MQTT Port", Type = "number", DefaultValue = "1883" },
        new SettingDefinition { Name = "username", Label = "MQTT Username", Type = "text", Placeholder = "app-id@tenant" },
        new SettingDefinition { Name = "useTls", Label = "MQTT TLS", Type = "toggle", DefaultValue = "false" }
    ];

    /// <summary>
    /// Per-message settings. deviceId and devEui are both optional here, labelled for TTN and
    /// ChirpStack respectively, and only fPort and payload are Required. The payload placeholder
    /// shows a template reference such as {{frmPayload}}, and payloadEncoding (base64 by default,
    /// or hex or utf8) says how that text is to be read.
    /// </summary>
    private static IEnumerable<SettingDefinition> DownlinkSettings() =>
    [
        new SettingDefinition { Name = "deviceId", Label = "Device ID (TTN)", Type = "text", Placeholder = "sensor-01" },
        new SettingDefinition { Name = "devEui", Label = "DevEUI (ChirpStack)", Type = "text", Placeholder = "0123456789ABCDEF" },
        new SettingDefinition { Name = "fPort", Label = "FPort", Type = "number", Required = true, DefaultValue = "1" },
        new SettingDefinition { Name = "payload", Label = "Payload", Type = "textarea", Required = true, Placeholder = "010203 or {{frmPayload}}" },
        new SettingDefinition
        {
            Name = "payloadEncoding", Label = "Payload Encoding", Type = "select", DefaultValue = "base64",
            Options =
            [
                new SettingOption { Value = "base64", Label = "Base64" },
                new SettingOption { Value = "hex",    Label = "Hex" },
                new SettingOption { Value = "utf8",   Label = "UTF-8 text" }
            ]
        },
        new SettingDefinition { Name = "confirmed", Label = "Confirmed Downlink", Type = "toggle", DefaultValue = "false" }
    ];
}
