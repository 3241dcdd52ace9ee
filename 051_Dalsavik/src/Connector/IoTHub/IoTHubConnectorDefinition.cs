/*
 * Describes the iothub connector to the rest of the program: its identity and display metadata,
 * plus three capability contracts (send, receive and listDevices). Each contract lists the
 * settings a node of that capability exposes, with labels, input types, defaults and which
 * settings are required or secret. The definition holds no state and performs no I/O. The
 * listDevices executor reads connectionString, maxDevices and timeoutMs from a node's Settings by
 * these same keys. Every contract takes a required, secret connectionString, and numeric settings
 * carry their defaults as strings.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.IoTHub;

public class IoTHubConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// The same "iothub" id is returned by both executors shown, and their CapabilityId values
    /// "receive" and "listDevices" match two of the contracts below, so these strings have to stay
    /// in step when renaming.
    /// </summary>
    public override string ConnectorId          => "iothub";
    public override string DisplayName          => "Azure IoT Hub";
    public override string Icon                 => "☁";
    public override string Color                => "#0078d4";
    public override string Description          => "Send commands and receive data from Azure IoT Hub devices.";
    public override bool   SupportsCloudExecution => true;

    /// <summary>
    /// This property is expression-bodied, so every read builds a new array with new contract and
    /// setting objects; changes a caller makes to one result never show up in a later read.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities => new[]
    {
        new CapabilityContract
        {
            // Of the seven send settings, only connectionString and deviceId are Required.
            // Operation defaults to "c2d" and offers three values. methodTimeout is labelled in
            // seconds with default "30", while the receive and listDevices timeouts are in
            // milliseconds with default "10000". The listDevices defaults of "100" and "10000"
            // equal the fallbacks its executor uses when int.TryParse fails, so a node with an
            // empty or non-numeric value behaves as if the default were set.
            CapabilityId  = "send",
            DisplayName   = "IoT Hub Send",
            Icon          = "⬆",
            Color         = "#0078d4",
            Category      = "action",
            CapabilityType  = CapabilityType.Action,
            SecurityLevel = SecurityLevel.Mutative,
            HasInput      = true,
            HasOutput     = true,
            Description   = "Sends a C2D message, direct method call, or device twin update to an Azure IoT Hub device.",
            Settings = new[]
            {
                new SettingDefinition { Name = "connectionString", Label = "IoT Hub Connection String",
                    Type = "text", IsSecret = true, Required = true,
                    Placeholder = "HostName=xxx.azure-devices.net;SharedAccessKeyName=iothubowner;SharedAccessKey=..." },
                new SettingDefinition { Name = "deviceId",   Label = "Device ID",
                    Type = "text", Required = true, Placeholder = "my-raspberry-pi" },
                new SettingDefinition { Name = "operation",  Label = "Operation",
                    Type = "select", DefaultValue = "c2d",
                    Options = new List<SettingOption>
                    {
                        new() { Value = "c2d",          Label = "Send C2D Message" },
                        new() { Value = "directMethod",  Label = "Invoke Direct Method" },
                        new() { Value = "twinPatch",     Label = "Update Device Twin (desired)" }
                    }
                },
                new SettingDefinition { Name = "messagePayload", Label = "Message / Payload (JSON)",
                    Type = "textarea", Placeholder = "{\"command\":\"reboot\"}" },
                new SettingDefinition { Name = "methodName",    Label = "Method Name",
                    Type = "text", Placeholder = "reboot" },
                new SettingDefinition { Name = "methodTimeout", Label = "Method Timeout (s)",
                    Type = "number", DefaultValue = "30" },
                new SettingDefinition { Name = "messageProps",  Label = "Custom Properties (JSON)",
                    Type = "textarea", Placeholder = "{\"priority\":\"high\"}" }
            }
        },
        new CapabilityContract
        {
            CapabilityId  = "receive",
            DisplayName   = "IoT Hub Receive",
            Icon          = "⬇",
            Color         = "#0078d4",
            Category      = "action",
            CapabilityType  = CapabilityType.Action,
            SecurityLevel = SecurityLevel.ReadOnly,
            HasInput      = true,
            HasOutput     = true,
            Description   = "Receives the next device-to-cloud message from Azure IoT Hub.",
            Settings = new[]
            {
                new SettingDefinition { Name = "connectionString", Label = "IoT Hub Connection String",
                    Type = "text", IsSecret = true, Required = true },
                new SettingDefinition { Name = "deviceId", Label = "Device ID",
                    Type = "text", Required = true },
                new SettingDefinition { Name = "timeoutMs", Label = "Timeout (ms)",
                    Type = "number", DefaultValue = "10000" }
            }
        },
        new CapabilityContract
        {
            CapabilityId  = "listDevices",
            DisplayName   = "IoT Hub List Devices",
            Icon          = "📋",
            Color         = "#0078d4",
            Category      = "action",
            CapabilityType  = CapabilityType.Action,
            SecurityLevel = SecurityLevel.ReadOnly,
            HasInput      = true,
            HasOutput     = true,
            Description   = "Queries the Azure IoT Hub device registry and returns all registered devices.",
            Settings = new[]
            {
                new SettingDefinition { Name = "connectionString", Label = "IoT Hub Connection String",
                    Type = "text", IsSecret = true, Required = true,
                    Placeholder = "HostName=xxx.azure-devices.net;SharedAccessKeyName=iothubowner;SharedAccessKey=..." },
                new SettingDefinition { Name = "maxDevices", Label = "Max Devices",
                    Type = "number", DefaultValue = "100" },
                new SettingDefinition { Name = "timeoutMs",  Label = "Timeout (ms)",
                    Type = "number", DefaultValue = "10000" }
            }
        }
    };
}
