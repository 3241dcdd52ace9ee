/*
 * Declares the OPC UA connector to the platform: its identity, its display metadata, and three
 * capability contracts (read, write and browse). The contracts describe settings, outputs and
 * safety flags but do no I/O themselves. One static list of connection settings is spread into
 * each capability's settings ahead of that capability's own fields, so every capability asks for
 * the same endpoint, security mode, credentials and timeout. The connector and every capability
 * are marked as not runnable in the cloud.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.OpcUa;

public sealed class OpcUaConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// The read and write executors report this same ConnectorId, and their CapabilityId values
    /// match the "read" and "write" contracts below.
    /// </summary>
    public override string ConnectorId => "opcUa";
    public override string DisplayName => "OPC UA";
    public override string Icon => "⚙";
    public override string Color => "#2563eb";
    public override string Description =>
        "Read, write, and browse OPC UA nodes on industrial servers and PLCs. On-prem / runtime only.";

    /// <summary>
    /// Agrees with CloudCompatible = false on every capability below, so neither the connector nor
    /// any single capability claims cloud support.
    /// </summary>
    public override bool SupportsCloudExecution => false;

    /// <summary>
    /// Built once as a static array and reused through the .. spread in each capability's Settings,
    /// so a change here alters all three capabilities at once. Defaults are strings even for
    /// numeric fields: timeoutMs "10000" is 10 seconds. securityMode defaults to "none", the
    /// username field is optional, and the password is flagged IsSecret.
    /// </summary>
    private static readonly SettingDefinition[] ConnectionSettings =
    [
        new() { Name = "endpointUrl", Label = "Endpoint URL", Type = "text", Required = true, DefaultValue = "opc.tcp://localhost:4840", Placeholder = "opc.tcp://192.168.1.10:4840" },
        new() { Name = "securityMode", Label = "Security Mode", Type = "select", DefaultValue = "none", Options =
        [
            new() { Value = "none", Label = "None (anonymous)" },
            new() { Value = "sign", Label = "Sign" },
            new() { Value = "signAndEncrypt", Label = "Sign & Encrypt" },
        ] },
        new() { Name = "username", Label = "Username (optional)", Type = "text", Placeholder = "Leave empty for anonymous" },
        new() { Name = "password", Label = "Password", Type = "password", IsSecret = true },
        new() { Name = "timeoutMs", Label = "Timeout (ms)", Type = "number", DefaultValue = "10000" },
    ];

    /// <summary>
    /// Because this property is expression-bodied, a new list and new contracts are built on every
    /// access, although the ConnectionSettings elements come from the shared static array. Read and
    /// browse are ReadOnly and IsSideEffectFree, while write is Controlled and leaves
    /// IsSideEffectFree and OutputsSchema unset. Write's value field accepts literals or a template
    /// such as {{$input.payload.value}}, with valueType defaulting to "auto" and mergeInput to
    /// "true".
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new()
        {
            // Read's settings are the connection fields plus a required nodeId, given as a
            // namespace plus a string or numeric identifier, e.g. ns=2;s=Temperature. The
            // OutputsSchema values are text descriptions of the four output keys, not typed
            // schemas. Browse, further down, starts at i=85, the standard Objects folder, and
            // defaults maxResults to "50".
            CapabilityId = "read",
            DisplayName = "OPC UA Read",
            Icon = "📊",
            Color = "#2563eb",
            Category = "action",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.ReadOnly,
            Description = "Read the current value of an OPC UA node by NodeId.",
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = true,
            CloudCompatible = false,
            SupportedCapabilities = ["read_sensor", "telemetry_stream"],
            Settings =
            [
                .. ConnectionSettings,
                new()
                {
                    Name = "nodeId",
                    Label = "Node ID",
                    Type = "text",
                    Required = true,
                    Placeholder = "ns=2;s=Temperature or ns=2;i=1001",
                },
            ],
            OutputsSchema = new Dictionary<string, object>
            {
                ["value"] = "object — decoded node value",
                ["nodeId"] = "string — requested NodeId",
                ["statusCode"] = "string — OPC UA status",
                ["sourceTimestamp"] = "string — ISO timestamp from server",
            },
        },
        new()
        {
            CapabilityId = "write",
            DisplayName = "OPC UA Write",
            Icon = "✏",
            Color = "#1d4ed8",
            Category = "action",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.Controlled,
            Description = "Write a value to an OPC UA node. Merges upstream payload when mergeInput is enabled.",
            HasInput = true,
            HasOutput = true,
            CloudCompatible = false,
            Settings =
            [
                .. ConnectionSettings,
                new()
                {
                    Name = "nodeId",
                    Label = "Node ID",
                    Type = "text",
                    Required = true,
                    Placeholder = "ns=2;s=Setpoint",
                },
                new()
                {
                    Name = "value",
                    Label = "Value",
                    Type = "text",
                    Required = true,
                    Placeholder = "42, true, \"ON\", or {{$input.payload.value}}",
                },
                new()
                {
                    Name = "valueType",
                    Label = "Value Type",
                    Type = "select",
                    DefaultValue = "auto",
                    Options =
                    [
                        new() { Value = "auto", Label = "Auto-detect" },
                        new() { Value = "boolean", Label = "Boolean" },
                        new() { Value = "int32", Label = "Int32" },
                        new() { Value = "double", Label = "Double" },
                        new() { Value = "string", Label = "String" },
                    ],
                },
                new()
                {
                    Name = "mergeInput",
                    Label = "Merge Input Payload",
                    Type = "toggle",
                    DefaultValue = "true",
                },
            ],
        },
        new()
        {
            CapabilityId = "browse",
            DisplayName = "OPC UA Browse",
            Icon = "🔍",
            Color = "#3b82f6",
            Category = "action",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.ReadOnly,
            Description = "Browse child nodes under an OPC UA object or folder (discovery / mapping).",
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = true,
            CloudCompatible = false,
            Settings =
            [
                .. ConnectionSettings,
                new()
                {
                    Name = "browseNodeId",
                    Label = "Browse Start Node",
                    Type = "text",
                    DefaultValue = "i=85",
                    Placeholder = "i=85 (Objects folder) or ns=2;s=MyDevice",
                },
                new()
                {
                    Name = "maxResults",
                    Label = "Max Results",
                    Type = "number",
                    DefaultValue = "50",
                },
            ],
            OutputsSchema = new Dictionary<string, object>
            {
                ["nodes"] = "array — { displayName, nodeId, nodeClass }",
            },
        },
    ];
}
