/*
 * Declares the metadata of the influxdb connector and its three capability contracts: writePoint,
 * writeLineProtocol and queryFlux. Each contract carries the settings form for a node, flags that
 * describe the operation, and an OutputsSchema whose keys match the anonymous output object built
 * by the executor with the same CapabilityId. The four shared connection settings are spread first
 * into every capability's Settings list, followed by that capability's own fields. Capabilities is
 * an expression-bodied property, so a new list of contracts is built each time it is read, while
 * ConnectionSettings is one static array reused by all of them.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.InfluxDb;

/// <summary>
/// Describes the InfluxDB connector: write data points and run Flux queries
/// against an InfluxDB 2.x instance over its HTTP API.
/// </summary>
public sealed class InfluxDbConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// Connection fields common to all three capabilities. url, token and org are marked Required,
    /// but each executor also checks them itself and fails the step when one is blank. timeoutMs
    /// shows "10000" as its default. writePoint falls back to the same 10000 when the setting is
    /// missing or not a positive integer. queryFlux falls back to 15000 instead, and
    /// writeLineProtocol does not read the setting at all.
    /// </summary>
    private static readonly SettingDefinition[] ConnectionSettings =
    [
        new()
        {
            // Each Name is the key looked up in node.Settings. The helper-based executors read it
            // through InfluxDbHttpHelper.S and writeLineProtocol reads it through the indexer.
            // Renaming a Name here without changing the matching string in the executors leaves
            // that executor without the value.
            Name        = "url",
            Label       = "InfluxDB URL",
            Type        = "text",
            Required    = true,
            Placeholder = "http://localhost:8086",
        },
        new()
        {
            Name        = "token",
            Label       = "API Token",
            Type        = "text",
            Required    = true,
            IsSecret    = true,
            Placeholder = "my-super-secret-auth-token",
        },
        new()
        {
            Name        = "org",
            Label       = "Organization",
            Type        = "text",
            Required    = true,
            Placeholder = "my-org",
        },
        new()
        {
            Name         = "timeoutMs",
            Label        = "Timeout (ms)",
            Type         = "number",
            Required     = false,
            DefaultValue = "10000",
        },
    ];

    /// <summary>
    /// Must equal the ConnectorId returned by the executors; the match is case-sensitive.
    /// </summary>
    public override string ConnectorId => "influxdb";
    /// <summary>
    /// Display text, icon and colour are descriptive metadata only; none of the executors alongside
    /// reads them.
    /// </summary>
    public override string DisplayName => "InfluxDB";
    public override string Icon => "📈";
    public override string Color => "#22ADF6";
    public override string Description => "Write time-series points and run Flux queries against InfluxDB 2.x.";
    /// <summary>
    /// Each capability below also sets CloudCompatible to true. The executors reach InfluxDB only
    /// through the configured url, so that address has to be reachable from wherever the step runs.
    /// </summary>
    public override bool SupportsCloudExecution => true;

    /// <summary>
    /// Each CapabilityId here is paired with an executor whose CapabilityId returns the same
    /// string.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new CapabilityContract
        {
            // Must equal InfluxDbWritePointExecutor.CapabilityId. These settings mirror
            // BuildLineProtocol. A non-blank lineProtocol is sent unchanged. Otherwise measurement
            // and a value are needed, with the step's input used when value is blank. field
            // defaults to "value", tags must be a JSON object (the default "{}" adds no tags), and
            // timestamp is appended as typed. precision defaults to "s" here, matching the
            // executor's fallback, whereas writeLineProtocol defaults to "ns". queryFlux sets
            // HasInput false and adds only the flux text.
            CapabilityId   = "writePoint",
            DisplayName    = "Write Data Point",
            Icon           = "✏️",
            Color          = "#22ADF6",
            Category       = "integration",
            CapabilityType = CapabilityType.WriteData,
            SecurityLevel  = SecurityLevel.Write,
            HasInput       = true,
            HasOutput      = true,
            IsSideEffectFree = false,
            CloudCompatible  = true,
            Description    = "Writes a line-protocol data point to an InfluxDB bucket via POST /api/v2/write.",
            Settings =
            [
                ..ConnectionSettings,
                new SettingDefinition
                {
                    Name        = "bucket",
                    Label       = "Bucket",
                    Type        = "text",
                    Required    = true,
                    Placeholder = "sensors",
                },
                new SettingDefinition
                {
                    Name        = "lineProtocol",
                    Label       = "Line Protocol (optional)",
                    Type        = "textarea",
                    Placeholder = "temperature,room=lab value=23.5",
                    HelpText    = "If set, overrides measurement/field/tags below.",
                },
                new SettingDefinition
                {
                    Name        = "measurement",
                    Label       = "Measurement",
                    Type        = "text",
                    Placeholder = "temperature",
                },
                new SettingDefinition
                {
                    Name         = "field",
                    Label        = "Field Name",
                    Type         = "text",
                    DefaultValue = "value",
                    Placeholder  = "value",
                },
                new SettingDefinition
                {
                    Name        = "value",
                    Label       = "Field Value",
                    Type        = "text",
                    Placeholder = "{{$input.payload.value}}",
                },
                new SettingDefinition
                {
                    Name         = "tags",
                    Label        = "Tags (JSON)",
                    Type         = "textarea",
                    DefaultValue = "{}",
                    Placeholder  = "{\"sensor\":\"dht22\",\"room\":\"lab\"}",
                },
                new SettingDefinition
                {
                    Name        = "timestamp",
                    Label       = "Timestamp (optional)",
                    Type        = "text",
                    Placeholder = "Unix epoch seconds or nanoseconds",
                },
                new SettingDefinition
                {
                    Name         = "precision",
                    Label        = "Timestamp Precision",
                    Type         = "select",
                    DefaultValue = "s",
                    Options =
                    [
                        new SettingOption { Value = "ns", Label = "Nanoseconds" },
                        new SettingOption { Value = "us", Label = "Microseconds" },
                        new SettingOption { Value = "ms", Label = "Milliseconds" },
                        new SettingOption { Value = "s",  Label = "Seconds" },
                    ],
                },
            ],
            OutputsSchema = new Dictionary<string, object>
            {
                ["ok"]           = "boolean — true when the write succeeded",
                ["bucket"]       = "string  — target bucket",
                ["lineProtocol"] = "string  — line protocol payload sent",
            },
        },
        new CapabilityContract
        {
            CapabilityId     = "writeLineProtocol",
            DisplayName      = "Write Line Protocol",
            Icon             = "✏️",
            Color            = "#22ADF6",
            Category         = "integration",
            CapabilityType   = CapabilityType.WriteData,
            SecurityLevel    = SecurityLevel.Write,
            HasInput         = true,
            HasOutput        = true,
            IsSideEffectFree = false,
            CloudCompatible  = true,
            Description      = "Writes a raw line-protocol payload (one or more lines) to an InfluxDB bucket via POST /api/v2/write.",
            Settings =
            [
                ..ConnectionSettings,
                new SettingDefinition { Name = "bucket", Label = "Bucket", Type = "text", Required = true, Placeholder = "sensors" },
                new SettingDefinition { Name = "lineProtocol", Label = "Line Protocol", Type = "textarea", Required = true, Placeholder = "temperature,room=lab value=23.5" },
                new SettingDefinition
                {
                    Name = "precision", Label = "Timestamp Precision", Type = "select", DefaultValue = "ns",
                    Options =
                    [
                        new SettingOption { Value = "ns", Label = "Nanoseconds" },
                        new SettingOption { Value = "us", Label = "Microseconds" },
                        new SettingOption { Value = "ms", Label = "Milliseconds" },
                        new SettingOption { Value = "s",  Label = "Seconds" },
                    ],
                },
            ],
            OutputsSchema = new Dictionary<string, object>
            {
                ["success"]    = "boolean — true when the write succeeded",
                ["statusCode"] = "number  — HTTP status returned by InfluxDB",
                ["bucket"]     = "string  — target bucket",
            },
        },
        new CapabilityContract
        {
            CapabilityId     = "queryFlux",
            DisplayName      = "Query Flux",
            Icon             = "🔍",
            Color            = "#22ADF6",
            Category         = "integration",
            CapabilityType   = CapabilityType.ReadData,
            SecurityLevel    = SecurityLevel.Read,
            HasInput         = false,
            HasOutput        = true,
            IsSideEffectFree = true,
            CloudCompatible  = true,
            Description      = "Executes a Flux query via POST /api/v2/query and returns CSV results.",
            Settings =
            [
                ..ConnectionSettings,
                new SettingDefinition
                {
                    Name        = "flux",
                    Label       = "Flux Query",
                    Type        = "textarea",
                    Required    = true,
                    Placeholder = "from(bucket:\"sensors\") |> range(start: -1h) |> limit(n: 10)",
                },
            ],
            OutputsSchema = new Dictionary<string, object>
            {
                ["ok"]       = "boolean — true when the query succeeded",
                ["data"]     = "string  — CSV response body",
                ["rowCount"] = "number  — approximate data rows (excluding header)",
            },
        },
    ];
}
