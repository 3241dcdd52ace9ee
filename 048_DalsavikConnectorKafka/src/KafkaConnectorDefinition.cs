/*
 * Declares the Kafka connector's metadata and three capabilities, produce, consume and
 * createTopic, as contracts. Each contract describes its settings, output shape, security level
 * and cloud support. Every capability begins with the same connection settings from
 * ConnectionSettings, and their names and option values are the ones KafkaConnectionHelper reads
 * and normalizes. This class only describes the capabilities; KafkaConsumeExecutor reports the
 * same kafka and consume identifiers for the consume action.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Kafka;

/// <summary>
/// Every DefaultValue is a string, even numeric ones such as timeoutMs, partitions and
/// replicationFactor, so the code that reads them has to parse them, as KafkaConsumeExecutor does
/// with int.TryParse.
/// </summary>
public sealed class KafkaConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// Same identifier string that KafkaConsumeExecutor returns from its own ConnectorId.
    /// </summary>
    public override string ConnectorId => "kafka";
    public override string DisplayName => "Apache Kafka";
    public override string Icon => "📨";
    public override string Color => "#231F20";
    public override string Description => "Produce and consume messages and manage Kafka topics.";
    public override bool SupportsCloudExecution => true;

    /// <summary>
    /// Expression-bodied, so each read builds a fresh list and fresh contract objects rather than
    /// returning a shared instance. In the consume contract, the groupId default dalsavik-consumer
    /// and the timeoutMs default 10000 match the fallbacks KafkaConsumeExecutor applies when those
    /// settings are absent. In createTopic, partitions and replicationFactor both default to 1.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new CapabilityContract
        {
            // Produce writes to a topic, so it is flagged SideEffect with IsSideEffectFree false,
            // whereas consume is marked Safe and createTopic Mutating. Only topic and value are
            // required here. The key and value placeholders show template expressions over the
            // step input.
            CapabilityId   = "produce",
            DisplayName    = "Kafka Produce",
            Icon           = "📤",
            Color          = "#231F20",
            Category       = "integration",
            CapabilityType = CapabilityType.Action,
            SecurityLevel  = SecurityLevel.SideEffect,
            HasInput = true, HasOutput = true,
            IsSideEffectFree = false, CloudCompatible = true,
            Description    = "Publishes a message to a Kafka topic.",
            Settings =
            [
                ..ConnectionSettings(),
                new SettingDefinition { Name = "topic", Label = "Topic", Type = "text", Required = true, Placeholder = "orders.created" },
                new SettingDefinition { Name = "key",   Label = "Message Key", Type = "text", Placeholder = "{{$input.payload.id}}" },
                new SettingDefinition { Name = "value", Label = "Message Value", Type = "textarea", Required = true, Placeholder = "{{$input.payload}}" },
            ],
            OutputsSchema = new Dictionary<string, object> { ["ok"] = "boolean", ["topic"] = "string", ["partition"] = "number", ["offset"] = "number" },
        },
        new CapabilityContract
        {
            CapabilityId   = "consume",
            DisplayName    = "Kafka Consume",
            Icon           = "📥",
            Color          = "#231F20",
            Category       = "integration",
            CapabilityType = CapabilityType.Action,
            SecurityLevel  = SecurityLevel.Safe,
            HasInput = true, HasOutput = true,
            IsSideEffectFree = true, CloudCompatible = true,
            Description    = "Consumes a single message from a Kafka topic (waits up to timeout).",
            Settings =
            [
                ..ConnectionSettings(),
                new SettingDefinition { Name = "topic", Label = "Topic", Type = "text", Required = true, Placeholder = "orders.created" },
                new SettingDefinition { Name = "groupId", Label = "Consumer Group", Type = "text", Required = true, DefaultValue = "dalsavik-consumer" },
                new SettingDefinition { Name = "timeoutMs", Label = "Timeout (ms)", Type = "number", DefaultValue = "10000" },
            ],
            OutputsSchema = new Dictionary<string, object>
            {
                ["ok"]         = "boolean",
                ["topic"]      = "string",
                ["key"]        = "string?",
                ["value"]      = "string",
                ["partition"]  = "number",
                ["offset"]     = "number",
                ["receivedAt"] = "datetime",
            },
        },
        new CapabilityContract
        {
            CapabilityId   = "createTopic",
            DisplayName    = "Kafka Create Topic",
            Icon           = "➕",
            Color          = "#231F20",
            Category       = "integration",
            CapabilityType = CapabilityType.Action,
            SecurityLevel  = SecurityLevel.Mutating,
            HasInput = true, HasOutput = true,
            IsSideEffectFree = false, CloudCompatible = true,
            Description    = "Creates a Kafka topic with the specified partition and replication settings.",
            Settings =
            [
                ..ConnectionSettings(),
                new SettingDefinition { Name = "topic", Label = "Topic Name", Type = "text", Required = true, Placeholder = "events.orders" },
                new SettingDefinition { Name = "partitions", Label = "Partitions", Type = "number", DefaultValue = "1" },
                new SettingDefinition { Name = "replicationFactor", Label = "Replication Factor", Type = "number", DefaultValue = "1" },
            ],
            OutputsSchema = new Dictionary<string, object> { ["ok"] = "boolean", ["topic"] = "string", ["created"] = "boolean" },
        },
    ];

    /// <summary>
    /// Shared connection block spread into each capability's Settings. securityProtocol options use
    /// underscores and saslMechanism options use hyphens; ApplySecurity strips both before parsing
    /// them into Confluent enums. The empty (none) mechanism leaves SaslMechanism unset.
    /// bootstrapServers defaults to localhost:9092, the same fallback the helper uses, and
    /// saslPassword is flagged IsSecret.
    /// </summary>
    private static IEnumerable<SettingDefinition> ConnectionSettings() =>
    [
        new SettingDefinition { Name = "bootstrapServers", Label = "Bootstrap Servers", Type = "text", Required = true, DefaultValue = "localhost:9092", Placeholder = "broker1:9092,broker2:9092" },
        new SettingDefinition { Name = "securityProtocol", Label = "Security Protocol", Type = "select", DefaultValue = "PLAINTEXT",
            Options =
            [
                new SettingOption { Value = "PLAINTEXT", Label = "PLAINTEXT" },
                new SettingOption { Value = "SSL",       Label = "SSL" },
                new SettingOption { Value = "SASL_PLAINTEXT", Label = "SASL_PLAINTEXT" },
                new SettingOption { Value = "SASL_SSL",  Label = "SASL_SSL" },
            ],
        },
        new SettingDefinition { Name = "saslMechanism", Label = "SASL Mechanism", Type = "select", DefaultValue = "",
            Options =
            [
                new SettingOption { Value = "",        Label = "(none)" },
                new SettingOption { Value = "PLAIN",   Label = "PLAIN" },
                new SettingOption { Value = "SCRAM-SHA-256", Label = "SCRAM-SHA-256" },
                new SettingOption { Value = "SCRAM-SHA-512", Label = "SCRAM-SHA-512" },
            ],
        },
        new SettingDefinition { Name = "saslUsername", Label = "SASL Username", Type = "text" },
        new SettingDefinition { Name = "saslPassword", Label = "SASL Password", Type = "text", IsSecret = true },
    ];
}
