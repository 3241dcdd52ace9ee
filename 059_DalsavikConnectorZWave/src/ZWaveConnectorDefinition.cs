/*
 * Declares the Z-Wave connector and its three capabilities as static metadata: listing nodes,
 * reading one node, and writing a value to a node. Each capability's settings list names the keys
 * that the matching executor reads from node.Settings. The default timeouts here equal the
 * fallbacks those executors use when the setting is missing or not an integer: 5000 ms for the two
 * reads and 10000 ms for the write. Only the write capability is marked Armed, and the two reads
 * are Public. Nothing here sends a request; the executors declare the same connector and
 * capability identifiers.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.ZWave;

/// <summary>
/// Each capability contract carries its own settings list, so shared keys such as apiUrl, apiKey
/// and timeoutMs are repeated per capability rather than defined once for the connector.
/// </summary>
public sealed class ZWaveConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// The same literal is returned by ConnectorId in each of the three executors, so changing it
    /// here without changing them leaves the two sides with different identifiers.
    /// </summary>
    public override string ConnectorId    => "zwave";
    public override string DisplayName    => "Z-Wave";
    public override string Icon           => "📳";
    public override string Color          => "#7c3aed";
    public override string Description    => "Control Z-Wave smart home devices via a Z-Wave JS UI REST bridge.";

    /// <summary>
    /// The expression-bodied property with a collection expression builds a new list, with new
    /// contracts and settings, every time it is read.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new CapabilityContract
        {
            // These CapabilityId strings (getNodeList, getNodeInfo, sendCommand) are the same ones
            // the executors return from CapabilityId.
            CapabilityId         = "getNodeList",
            DisplayName          = "Z-Wave List Nodes",
            Icon                 = "📋",
            Color                = "#7c3aed",
            Category             = "action",
            CapabilityType       = CapabilityType.Read,
            SecurityLevel        = SecurityLevel.Public,
            HasInput             = true,
            HasOutput            = true,
            SupportedCapabilities = ["read_sensor"],
            Description          = "Returns all nodes registered in the Z-Wave network via Z-Wave JS UI.",
            Settings =
            [
                new SettingDefinition
                {
                    // Executors read this key first, then fall back to the device's zwaveApiUrl
                    // configuration entry, then to the same default written here.
                    Name         = "apiUrl",
                    Label        = "Z-Wave JS UI URL",
                    Type         = "text",
                    Required     = true,
                    DefaultValue = "http://localhost:8091",
                    Placeholder  = "http://localhost:8091",
                },
                new SettingDefinition
                {
                    Name     = "apiKey",
                    Label    = "API Key",
                    Type     = "text",
                    IsSecret = true,
                },
                new SettingDefinition
                {
                    Name         = "timeoutMs",
                    Label        = "Timeout (ms)",
                    Type         = "number",
                    DefaultValue = "5000",
                },
            ],
        },
        new CapabilityContract
        {
            CapabilityId         = "getNodeInfo",
            DisplayName          = "Z-Wave Get Node Info",
            Icon                 = "ℹ",
            Color                = "#6d28d9",
            Category             = "action",
            CapabilityType       = CapabilityType.Read,
            SecurityLevel        = SecurityLevel.Public,
            HasInput             = true,
            HasOutput            = true,
            SupportedCapabilities = ["read_sensor"],
            Description          = "Returns the current value and status of a specific Z-Wave node.",
            Settings =
            [
                new SettingDefinition
                {
                    // nodeId is also required in code: the executor rejects a blank value itself
                    // and returns a failure before any request is made.
                    Name         = "apiUrl",
                    Label        = "Z-Wave JS UI URL",
                    Type         = "text",
                    Required     = true,
                    DefaultValue = "http://localhost:8091",
                },
                new SettingDefinition
                {
                    Name     = "apiKey",
                    Label    = "API Key",
                    Type     = "text",
                    IsSecret = true,
                },
                new SettingDefinition
                {
                    Name        = "nodeId",
                    Label       = "Node ID",
                    Type        = "number",
                    Required    = true,
                    Placeholder = "2",
                },
                new SettingDefinition
                {
                    Name         = "timeoutMs",
                    Label        = "Timeout (ms)",
                    Type         = "number",
                    DefaultValue = "5000",
                },
            ],
        },
        new CapabilityContract
        {
            CapabilityId         = "sendCommand",
            DisplayName          = "Z-Wave Send Command",
            Icon                 = "⚠",
            Color                = "#dc2626",
            Category             = "action",
            CapabilityType       = CapabilityType.Read,
            SecurityLevel        = SecurityLevel.Armed,
            HasInput             = true,
            HasOutput            = true,
            SupportedCapabilities = ["switch_on", "switch_off", "toggle", "open_close"],
            Description          = "Sends a Z-Wave command class value to a node. Requires arm — commands can control locks, switches, and alarms.",
            Settings =
            [
                new SettingDefinition
                {
                    // sendCommand takes every setting that builds the write. nodeId goes into the
                    // URL path, while commandClass, endpoint, property and value become body
                    // fields. value is entered as text and converted by the executor to bool, int
                    // or double when it parses as one. Its timeout default is twice that of the
                    // read capabilities.
                    Name         = "apiUrl",
                    Label        = "Z-Wave JS UI URL",
                    Type         = "text",
                    Required     = true,
                    DefaultValue = "http://localhost:8091",
                },
                new SettingDefinition
                {
                    Name     = "apiKey",
                    Label    = "API Key",
                    Type     = "text",
                    IsSecret = true,
                },
                new SettingDefinition
                {
                    Name        = "nodeId",
                    Label       = "Node ID",
                    Type        = "number",
                    Required    = true,
                    Placeholder = "2",
                },
                new SettingDefinition
                {
                    Name        = "commandClass",
                    Label       = "Command Class (name)",
                    Type        = "text",
                    Required    = true,
                    Placeholder = "Binary Switch",
                },
                new SettingDefinition
                {
                    Name         = "endpoint",
                    Label        = "Endpoint",
                    Type         = "number",
                    DefaultValue = "0",
                },
                new SettingDefinition
                {
                    Name        = "property",
                    Label       = "Property",
                    Type        = "text",
                    Required    = true,
                    Placeholder = "targetValue",
                },
                new SettingDefinition
                {
                    Name        = "value",
                    Label       = "Value",
                    Type        = "text",
                    Required    = true,
                    Placeholder = "true",
                },
                new SettingDefinition
                {
                    Name         = "timeoutMs",
                    Label        = "Timeout (ms)",
                    Type         = "number",
                    DefaultValue = "10000",
                },
            ],
        },
    ];
}
