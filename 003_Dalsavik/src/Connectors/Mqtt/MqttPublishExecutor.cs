/*
 * Publishes one message to an MQTT broker from a pipeline node. Host, topic and payload go through
 * ResolveSettingWithGlobalVariablesAsync together with the node's resolved input, while port, QoS,
 * retain and merge are read as raw strings. A blank topic fails before any connection. With
 * merging on, TryMergeJson combines the input with the payload, and test mode returns that final
 * payload without connecting. Otherwise a new client connects using BuildOpts, publishes and
 * disconnects, and any error becomes a generic failure outcome.
 */
namespace Dalsavik.Connectors.Mqtt;

using System.Text;
using System.Text.Json;

using global::Dalsavik.Core.Connectors;
using global::Dalsavik.Core.Engine;

using Microsoft.Extensions.Logging;

using MQTTnet;
using MQTTnet.Protocol;

public sealed class MqttPublishExecutor : CapabilityExecutor
{
    public override string ConnectorId => "mqtt";
    public override string CapabilityId => "publish";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var input = ResolveInput(node, ctx);

        var host = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("host")?.ToString(), input, ctx, ct) ?? "localhost";
        var port = int.TryParse(s.GetValueOrDefault("port")?.ToString(), out var p) ? p : 1883;
        var topic = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("topic")?.ToString(), input, ctx, ct);
        // Any value other than exactly "false", including a missing one, turns merging on; retain
        // is the opposite and needs exactly "true".
        var merge = s.GetValueOrDefault("mergeInput")?.ToString() != "false";
        var retain = s.GetValueOrDefault("retain")?.ToString() == "true";
        var qos = int.TryParse(s.GetValueOrDefault("qos")?.ToString(), out var q) ? q : 1;

        Logger.LogDebug(
            "[mqtt.publish] Entry — node='{NodeId}' topic='{Topic}' host={Host}:{Port} retain={Retain} device='{Device}'",
            node.NodeId, topic, host, port, retain, device.DisplayName);

        if (string.IsNullOrWhiteSpace(topic))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "MQTT topic is required.");

        var payload = await ResolveSettingWithGlobalVariablesAsync(s.GetValueOrDefault("payload")?.ToString(), input, ctx, ct) ?? string.Empty;
        // Two JSON objects are merged; otherwise the input replaces the payload. Payload ON with
        // input {"brightness":200} publishes {"brightness":200}, and an empty payload behaves the
        // same way. A string input is used as JSON text as it is, so input hello with payload ON
        // publishes hello.
        if (merge && input is not null)
        {
            try
            {
                var inputJson = input is string inputStr ? inputStr : JsonSerializer.Serialize(input);
                payload = TryMergeJson(payload, inputJson) ?? inputJson;
            }
            catch (Exception mergeEx)
            {
                Logger.LogDebug(mergeEx, "[mqtt.publish] Input merge failed for node '{Id}' — using raw payload.", node.NodeId);
            }
        }

        // Test mode — return mock success
        if (ctx.ExecutionMode == ExecutionMode.TestMode)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { topic, payload, retain, as_of = DateTime.UtcNow, mocked = true });

        var factory = new MqttClientFactory();
        using var client = factory.CreateMqttClient();

        try
        {
            var opts = BuildOpts(s, host, port);

            try
            {
                await client.ConnectAsync(opts, ct);

                var msg = new MqttApplicationMessageBuilder()
                    .WithTopic(topic)
                    .WithPayload(Encoding.UTF8.GetBytes(payload))
                    .WithQualityOfServiceLevel((MqttQualityOfServiceLevel)qos)
                    .WithRetainFlag(retain)
                    .Build();

                await client.PublishAsync(msg, ct);
                // Reached only after a successful publish; on any failure the using declaration
                // disposes the client instead.
                await client.DisconnectAsync();

                return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                    new { topic, payload, retain, as_of = DateTime.UtcNow });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "[mqtt.publish] MQTT publish failed for node '{NodeId}'.", node.NodeId);
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                    "MQTT publish failed due to a connection or broker error. Please verify MQTT settings and try again.");
            }
        }
        finally
        {
        }
    }

    /// <summary>
    /// Credentials are added only when username is non-empty, so a password without a username is
    /// ignored. Unlike host and topic, these two values are not passed through global-variable
    /// resolution.
    /// </summary>
    private static MqttClientOptions BuildOpts(Dictionary<string, object> s, string host, int port)
    {
        var builder = new MqttClientOptionsBuilder()
            .WithTcpServer(host, port)
            .WithClientId($"dalsavik-pub-{Guid.NewGuid():N}");

        var user = s.GetValueOrDefault("username")?.ToString();
        var pass = s.GetValueOrDefault("password")?.ToString();
        if (!string.IsNullOrEmpty(user)) builder = builder.WithCredentials(user, pass);

        return builder.Build();
    }

    /// <summary>
    /// Merges top-level keys only, so nested objects are replaced whole. Payload
    /// {"state":"ON","color":{"r":1}} with input {"color":{"g":2}} gives
    /// {"state":"ON","color":{"g":2}}. Returns null when either side is not a JSON object or fails
    /// to parse.
    /// </summary>
    private string? TryMergeJson(string? payload, string inputJson)
    {
        try
        {
            // The caller always passes a non-null string, so the null-forgiving operator holds; an
            // empty string throws JsonException and yields null.
            var payloadEl = JsonDocument.Parse(payload!).RootElement;
            var inputEl = JsonDocument.Parse(inputJson).RootElement;

            if (payloadEl.ValueKind != JsonValueKind.Object || inputEl.ValueKind != JsonValueKind.Object)
                return null;

            var merged = new Dictionary<string, JsonElement>();

            foreach (var p in payloadEl.EnumerateObject())
                merged[p.Name] = p.Value;

            // Input wins on conflicts
            foreach (var p in inputEl.EnumerateObject())
                merged[p.Name] = p.Value;

            return JsonSerializer.Serialize(merged);
        }
        catch (JsonException jsonEx)
        {
            Logger.LogDebug(jsonEx, "[mqtt.publish] MergeJson failed — returning null.");
            return null;
        }
    }
}
