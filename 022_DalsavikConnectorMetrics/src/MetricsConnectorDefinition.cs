/*
 * Declares the "metrics" connector and its three capabilities. The first publishes one number
 * typed into settings, the second publishes a number read from the step's payload by a field path,
 * and the third stores a JSON array as a named dataset. Each SettingDefinition Name is the key
 * that the matching executor below reads from node.Settings, so renaming one here without renaming
 * it there leaves that setting unread. The CapabilityId values correspond to the CapabilityId
 * overrides of PublishMetricExecutor, PublishFieldMetricExecutor and PublishDatasetExecutor.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Metrics;

public sealed class MetricsConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// The same connector id is returned by every executor below, together with its own capability
    /// id.
    /// </summary>
    public override string ConnectorId => "metrics";
    public override string DisplayName => "Metrics";
    public override string Icon => "📊";
    public override string Color => "#0f766e";
    public override string Description =>
        "Publish domain-neutral metrics and datasets for Studio dashboards (energy, IoT, AI, documents, etc.).";
    public override bool SupportsCloudExecution => true;

    /// <summary>
    /// The expression body builds a new array with new contracts on every read, so a change made to
    /// a returned contract does not carry over to the next read.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities => new[]
    {
        new CapabilityContract
        {
            // PublishMetricExecutor parses the value setting as an invariant-culture double. If
            // the setting is blank or not numeric, it falls back to the node input.
            CapabilityId = "publish",
            DisplayName = "Publish Metric",
            Icon = "↑",
            Color = "#0f766e",
            Category = "observability",
            CapabilityType = CapabilityType.Metric,
            SecurityLevel = SecurityLevel.Normal,
            HasInput = true,
            HasOutput = true,
            Description = "Publishes a numeric metric sample (name, value, unit, tags) to the local metrics store.",
            Settings = new[]
            {
                new SettingDefinition
                {
                    // In the executor, a blank unit is stored as null and tags that are not a JSON
                    // object become "{}". A timestamp that is empty or cannot be parsed means the
                    // current UTC time.
                    Name = "name", Label = "Metric Name", Type = "text",
                    Placeholder = "energy_consumption", Required = true
                },
                new SettingDefinition
                {
                    Name = "value", Label = "Value", Type = "text",
                    Placeholder = "{{value}} or 125.4", Required = true
                },
                new SettingDefinition { Name = "unit", Label = "Unit", Type = "text", Placeholder = "W" },
                new SettingDefinition
                {
                    Name = "tagsJson", Label = "Tags (JSON object)", Type = "textarea",
                    Placeholder = "{\"device\":\"living_room\"}", DefaultValue = "{}"
                },
                new SettingDefinition
                {
                    Name = "timestamp", Label = "Timestamp (ISO, optional)", Type = "text",
                    Placeholder = "leave empty for now"
                }
            }
        },
        new CapabilityContract
        {
            CapabilityId = "publishField",
            DisplayName = "Publish Metric From Field",
            Icon = "↗",
            Color = "#0f766e",
            Category = "observability",
            CapabilityType = CapabilityType.Metric,
            SecurityLevel = SecurityLevel.Normal,
            HasInput = true,
            HasOutput = true,
            Description = "Extracts a numeric field from MQTT/Zigbee/trigger payload and publishes it as a metric. Use with MQTT Event or Cron for continuous energy monitoring.",
            Settings = new[]
            {
                new SettingDefinition
                {
                    // In the executor, fieldPath falls back to "payload.power" only when the
                    // setting resolves to null. The device tag comes from deviceTagField, or else
                    // from a "topic" or "mqttTopic" field, and overrides any "device" key given in
                    // tagsJson.
                    Name = "name", Label = "Metric Name", Type = "text",
                    Placeholder = "power_usage", Required = true
                },
                new SettingDefinition
                {
                    Name = "fieldPath", Label = "Value Field Path", Type = "text",
                    Placeholder = "payload.power", DefaultValue = "payload.power", Required = true
                },
                new SettingDefinition
                {
                    Name = "unit", Label = "Unit", Type = "text", Placeholder = "W", DefaultValue = "W"
                },
                new SettingDefinition
                {
                    Name = "deviceTagField", Label = "Device Tag Field (optional)", Type = "text",
                    Placeholder = "topic or leave empty"
                },
                new SettingDefinition
                {
                    Name = "tagsJson", Label = "Extra Tags (JSON)", Type = "textarea",
                    Placeholder = "{\"source\":\"zigbee\"}", DefaultValue = "{\"source\":\"zigbee\"}"
                }
            }
        },
        new CapabilityContract
        {
            CapabilityId = "publishDataset",
            DisplayName = "Publish Dataset",
            Icon = "📋",
            Color = "#0d9488",
            Category = "observability",
            CapabilityType = CapabilityType.Metric,
            SecurityLevel = SecurityLevel.Normal,
            HasInput = true,
            HasOutput = true,
            Description = "Publishes a named JSON array dataset for dashboard tables.",
            Settings = new[]
            {
                new SettingDefinition
                {
                    // When rowsJson is blank, the executor uses the node input, serializing it if
                    // it is not a string. The result must parse as a JSON array or the step fails.
                    Name = "name", Label = "Dataset Name", Type = "text",
                    Placeholder = "recent_documents", Required = true
                },
                new SettingDefinition
                {
                    Name = "rowsJson", Label = "Rows JSON (array, empty = use input)", Type = "textarea",
                    Placeholder = "[{\"contract\":\"ABC\",\"status\":\"Processed\"}]"
                }
            }
        }
    };
}
