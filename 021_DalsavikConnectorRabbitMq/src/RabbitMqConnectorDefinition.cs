/*
 * Declares the RabbitMQ connector to the platform as a fixed identity and display metadata, plus
 * two capability contracts, publish and consume, each with its own settings form and output
 * schema. An executor is matched to a contract by the connector id and capability id strings, so
 * those strings must stay the same on both sides. Several setting defaults here (port 5672,
 * virtual host "/", auto ack "true") match the fallbacks the consume executor applies when a
 * setting is missing. The two forms share the connection fields but differ in their target and
 * delivery options.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.RabbitMq;

/// <summary>
/// RabbitMQ connector — publish and consume messages via the AMQP 0-9-1 protocol.
/// </summary>
public sealed class RabbitMqConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// Key that links executors to this definition. RabbitMqConsumeExecutor returns the same
    /// "rabbitmq", so renaming it here without changing the executors would leave their
    /// capabilities unmatched.
    /// </summary>
    public override string ConnectorId => "rabbitmq";
    public override string DisplayName => "RabbitMQ";
    public override string Icon => "🐰";
    public override string Color => "#FF6600";
    public override string Description => "Publish and consume messages via RabbitMQ (AMQP 0-9-1).";
    /// <summary>
    /// Both capability contracts below also set CloudCompatible to true, which agrees with this
    /// connector-level flag.
    /// </summary>
    public override bool SupportsCloudExecution => true;

    /// <summary>
    /// The property is expression-bodied, so each read builds a new list with new contract and
    /// settings objects. Callers that keep or change one copy do not affect later reads.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new()
        {
            // The settings form and output keys for publish are declared here. The only consumer
            // shown is the consume executor, which reads "host", "port", "username", "password",
            // "virtualHost", "queue" and "autoAck" from node settings. Its returned object carries
            // ok, hasMessage, payload, routingKey and receivedAt, which are the keys listed in the
            // consume schema further down.
            CapabilityId = "publish",
            DisplayName = "Publish Message",
            Icon = "📤",
            Color = "#FF6600",
            Category = "integration",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.Normal,
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = false,
            CloudCompatible = true,
            Description = "Publishes a message to a RabbitMQ exchange with the given routing key.",
            Settings =
            [
                new() { Name = "host",        Label = "Host",          Type = "text",     Required = true },
                new() { Name = "port",        Label = "Port",          Type = "number",   DefaultValue = "5672" },
                new() { Name = "username",    Label = "Username",      Type = "text" },
                new() { Name = "password",    Label = "Password",      Type = "text",     IsSecret = true },
                new() { Name = "virtualHost", Label = "Virtual Host",  Type = "text",     DefaultValue = "/" },
                new() { Name = "exchange",    Label = "Exchange",      Type = "text",     DefaultValue = "" },
                new() { Name = "routingKey",  Label = "Routing Key",   Type = "text",     Required = true },
                new() { Name = "message",     Label = "Message",       Type = "textarea" },
                new() { Name = "persistent",  Label = "Persistent",    Type = "toggle",   DefaultValue = "true" },
            ],
            OutputsSchema = new Dictionary<string, object>
            {
                ["ok"]     = "boolean — success flag",
                ["result"] = "string — operation result",
            },
        },
        new()
        {
            CapabilityId = "consume",
            DisplayName = "Consume Message",
            Icon = "📥",
            Color = "#FF6600",
            Category = "integration",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.Normal,
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = false,
            CloudCompatible = true,
            Description = "Reads a single pending message from a RabbitMQ queue (basic.get).",
            Settings =
            [
                new() { Name = "host",        Label = "Host",          Type = "text",    Required = true },
                new() { Name = "port",        Label = "Port",          Type = "number",  DefaultValue = "5672" },
                new() { Name = "username",    Label = "Username",      Type = "text" },
                new() { Name = "password",    Label = "Password",      Type = "text",    IsSecret = true },
                new() { Name = "virtualHost", Label = "Virtual Host",  Type = "text",    DefaultValue = "/" },
                new() { Name = "queue",       Label = "Queue",         Type = "text",    Required = true },
                new() { Name = "autoAck",     Label = "Auto Ack",      Type = "toggle",  DefaultValue = "true" },
            ],
            OutputsSchema = new Dictionary<string, object>
            {
                ["ok"]          = "boolean — success flag",
                ["hasMessage"]  = "boolean — whether a message was available",
                ["payload"]     = "string — message body",
                ["routingKey"]  = "string — routing key of the received message",
                ["receivedAt"]  = "string — ISO timestamp",
            },
        },
    ];
}
