/*
 * Turns a node's string settings into Confluent.Kafka client, consumer and producer
 * configurations. Each builder reads bootstrapServers through S and sets its own role-specific
 * options. It then calls ApplySecurity on the same config object, so protocol and SASL handling is
 * identical for every role.
 */
using Confluent.Kafka;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Kafka;

internal static class KafkaConnectionHelper
{
    /// <summary>
    /// Looks up key, converts the value with ToString and trims it. Only a missing or null value
    /// yields fallback, so a setting that is present but blank comes back as an empty string.
    /// </summary>
    public static string S(NodeInstance node, string key, string fallback = "") =>
        node.Settings.GetValueOrDefault(key)?.ToString()?.Trim() ?? fallback;

    public static ClientConfig BuildClientConfig(NodeInstance node)
    {
        var config = new ClientConfig { BootstrapServers = S(node, "bootstrapServers", "localhost:9092") };
        ApplySecurity(node, config);
        return config;
    }

    /// <summary>
    /// A non-blank groupId argument takes precedence over the node's groupId setting. Earliest
    /// reset makes a group with no committed offset start from the oldest retained message.
    /// </summary>
    public static ConsumerConfig BuildConsumerConfig(NodeInstance node, string? groupId = null)
    {
        var config = new ConsumerConfig
        {
            BootstrapServers = S(node, "bootstrapServers", "localhost:9092"),
            GroupId = string.IsNullOrWhiteSpace(groupId) ? S(node, "groupId", "dalsavik-consumer") : groupId,
            AutoOffsetReset = AutoOffsetReset.Earliest,
            EnableAutoCommit = true,
        };
        ApplySecurity(node, config);
        return config;
    }

    public static ProducerConfig BuildProducerConfig(NodeInstance node)
    {
        var config = new ProducerConfig
        {
            BootstrapServers = S(node, "bootstrapServers", "localhost:9092"),
            Acks = Acks.All,
        };
        ApplySecurity(node, config);
        return config;
    }

    /// <summary>
    /// Wraps a bare settings dictionary in a placeholder NodeInstance so the same reading rules
    /// apply without a real node.
    /// </summary>
    public static ConsumerConfig BuildConsumerConfig(Dictionary<string, object> settings, string? groupId = null)
    {
        var node = new NodeInstance { NodeId = "trigger", NodeType = "kafka", Label = "Kafka", Settings = settings };
        return BuildConsumerConfig(node, groupId);
    }

    private static void ApplySecurity(NodeInstance node, ClientConfig config)
    {
        // Underscores are stripped and case is ignored, so SASL_SSL becomes SASLSSL and matches
        // SaslSsl. A value that does not parse leaves the protocol unset.
        if (Enum.TryParse<SecurityProtocol>(S(node, "securityProtocol", "PLAINTEXT").Replace("_", ""), true, out var security))
            config.SecurityProtocol = security;

        var mechanism = S(node, "saslMechanism", "");
        // Hyphens are stripped as well, so SCRAM-SHA-256 becomes SCRAMSHA256 and matches
        // ScramSha256. An empty mechanism skips parsing entirely.
        if (!string.IsNullOrWhiteSpace(mechanism) && Enum.TryParse<SaslMechanism>(mechanism.Replace("-", "").Replace("_", ""), true, out var parsedMech))
            config.SaslMechanism = parsedMech;

        var user = S(node, "saslUsername", "");
        var pass = S(node, "saslPassword", "");
        if (!string.IsNullOrWhiteSpace(user)) config.SaslUsername = user;
        if (!string.IsNullOrWhiteSpace(pass)) config.SaslPassword = pass;
    }
}
