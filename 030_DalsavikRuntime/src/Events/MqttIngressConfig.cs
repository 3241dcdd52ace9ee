/*
 * Resolves MQTT broker connection and topic settings for ingress. It prefers Runtime:MqttIngress
 * keys, then the general Runtime:MqttBroker keys, then the bundle manifest. Without a host, or
 * when switched off, it returns a disabled config that holds only the agent id.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;

namespace Dalsavik.Runtime.Events;

public sealed class MqttIngressConfig
{
    public bool Enabled { get; init; }

    public string Host { get; init; } = "localhost";

    public int Port { get; init; } = 1883;

    public string? Username { get; init; }

    public string? Password { get; init; }

    public string ClientId { get; init; } = string.Empty;

    public string AgentId { get; init; } = string.Empty;

    public string TopicBase { get; init; } = string.Empty;

    /// <summary>
    /// Built from TopicBase on each read; e.g. base "dalsavik/a1" gives "dalsavik/a1/event",
    /// "dalsavik/a1/in", "dalsavik/a1/command".
    /// </summary>
    public IReadOnlyList<string> SubscribeTopics =>
    [
        TopicBase + "/event",
        TopicBase + "/in",
        TopicBase + "/command"
    ];

    public static MqttIngressConfig Resolve(
        RuntimeBundleManifest bundle,
        AgentIdentity identity,
        IConfiguration configuration)
    {
        var disabled = string.Equals(
            configuration["Runtime:MqttIngressEnabled"],
            "false",
            System.StringComparison.OrdinalIgnoreCase);

        var host = FirstNonEmpty(
            configuration["Runtime:MqttIngress:Host"],
            configuration["Runtime:MqttBrokerHost"],
            bundle.MqttBrokerHost);

        // The ?? picks the first key that is present, even if it can't be parsed: Port "abc" with
        // MqttBrokerPort "1884" fails to parse and uses the bundle port, not 1884.
        var port = ParsePort(
            configuration["Runtime:MqttIngress:Port"] ?? configuration["Runtime:MqttBrokerPort"],
            bundle.MqttBrokerPort);

        if (disabled || string.IsNullOrWhiteSpace(host))
        {
            // The other properties keep their defaults, so TopicBase is empty and SubscribeTopics
            // would read "/event", "/in" and "/command".
            return new MqttIngressConfig
            {
                Enabled = false,
                AgentId = identity.AgentId
            };
        }

        // The built default is never blank, so a client id is always set.
        var clientId = FirstNonEmpty(
            configuration["Runtime:MqttIngress:ClientId"],
            $"dalsavik-ingress-{identity.AgentId}");

        // Slashes are trimmed from both ends so SubscribeTopics gets no doubled slash at the join;
        // "/site/a1/" becomes "site/a1".
        var topicBase = FirstNonEmpty(
            configuration["Runtime:MqttIngress:TopicBase"],
            $"dalsavik/{identity.AgentId}")
            .Trim('/');

        return new MqttIngressConfig
        {
            Enabled = true,
            Host = host.Trim(),
            Port = port,
            Username = FirstNonEmpty(
                configuration["Runtime:MqttIngress:Username"],
                configuration["Runtime:MqttBrokerUsername"]),
            Password = FirstNonEmpty(
                configuration["Runtime:MqttIngress:Password"],
                configuration["Runtime:MqttBrokerPassword"]),
            ClientId = clientId,
            AgentId = identity.AgentId,
            TopicBase = topicBase
        };
    }

    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }

        return null;
    }

    /// <summary>
    /// A configured port that can't be parsed or lies outside 1–65535 falls back to the bundle
    /// port, and a bundle port out of range falls back to 1883.
    /// </summary>
    private static int ParsePort(string? configured, int fallback)
    {
        if (int.TryParse(configured, out var port) && port > 0 && port <= 65535)
            return port;

        return fallback is > 0 and <= 65535 ? fallback : 1883;
    }
}
