using System.Text;
using System.Text.Json;
using MQTTnet;
using Dalsavik.Core.Events;
using Dalsavik.Runtime.Dashboard;

namespace Dalsavik.Runtime.Events;

/// <summary>
/// Subscribes to <c>&lt;TopicBase&gt;/event</c>, <c>/in</c> and <c>/command</c> on the configured
/// broker: events start or resume runs through the event router, commands run locally. Reconnects
/// every 5 s while the broker is away.
/// </summary>
public sealed class RuntimeMqttIngressService(
    MqttIngressConfig config,
    IEventRouter router,
    RuntimeMqttLocalCommandHandler commands,
    RuntimeIngressStatus status,
    ILogger<RuntimeMqttIngressService> log) : BackgroundService
{
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(5);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        status.MqttIngressEnabled = config.Enabled;
        if (!config.Enabled) return;
        status.MqttHost = config.Host;
        status.MqttPort = config.Port;
        status.MqttTopics = config.SubscribeTopics;

        using var client = new MqttClientFactory().CreateMqttClient();
        client.ApplicationMessageReceivedAsync += e => HandleAsync(client, e.ApplicationMessage, stoppingToken);
        client.DisconnectedAsync += e =>
        {
            status.SetMqttConnected(false, e.Exception?.Message ?? e.Reason.ToString());
            return Task.CompletedTask;
        };

        var builder = new MqttClientOptionsBuilder()
            .WithTcpServer(config.Host, config.Port)
            .WithClientId(config.ClientId)
            .WithCleanSession();
        if (!string.IsNullOrWhiteSpace(config.Username))
            builder = builder.WithCredentials(config.Username, config.Password);
        var options = builder.Build();

        while (!stoppingToken.IsCancellationRequested)
        {
            if (!client.IsConnected)
            {
                try
                {
                    await client.ConnectAsync(options, stoppingToken);
                    var subscribe = new MqttClientSubscribeOptionsBuilder();
                    foreach (var topic in config.SubscribeTopics)
                        subscribe = subscribe.WithTopicFilter(topic);
                    await client.SubscribeAsync(subscribe.Build(), stoppingToken);
                    status.SetMqttConnected(true);
                    log.LogInformation("[MqttIngress] Connected to {Host}:{Port}; subscribed to {Topics}.",
                        config.Host, config.Port, string.Join(", ", config.SubscribeTopics));
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    status.SetMqttConnected(false, ex.Message);
                    log.LogWarning("[MqttIngress] Cannot connect to {Host}:{Port}: {Error}", config.Host, config.Port, ex.Message);
                }
            }

            try
            {
                await Task.Delay(ReconnectDelay, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        if (client.IsConnected)
        {
            try { await client.DisconnectAsync(); } catch (Exception ex) { log.LogDebug(ex, "[MqttIngress] Disconnect failed."); }
        }
    }

    private async Task HandleAsync(IMqttClient client, MqttApplicationMessage message, CancellationToken ct)
    {
        var topic = message.Topic;
        var text = message.ConvertPayloadToString() ?? string.Empty;
        try
        {
            if (topic.Equals(config.TopicBase + "/command", StringComparison.Ordinal))
            {
                var (success, reply) = await commands.HandleAsync(text, ct);
                log.LogInformation("[MqttIngress] Command on {Topic}: {Result}", topic, reply);
                await client.PublishAsync(new MqttApplicationMessageBuilder()
                    .WithTopic(config.TopicBase + "/command/result")
                    .WithPayload(JsonSerializer.Serialize(new { success, message = reply }))
                    .Build(), ct);
                return;
            }

            var defaultType = topic.EndsWith("/in", StringComparison.Ordinal) ? "in" : "event";
            var result = await router.RouteAsync(AgentIngressMessageParser.FromMqtt(topic, defaultType, text, log), ct);
            log.LogInformation("[MqttIngress] {Topic}: {Status} {Action} {RunId} {Message}",
                topic, result.Status, result.Action, result.RunId, result.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.LogWarning(ex, "[MqttIngress] Failed to handle message on {Topic}.", topic);
        }
    }
}

/// <summary>
/// Runs local commands received over MQTT, in the heartbeat's vocabulary: run, dryrun, cancel
/// (jobId), pause, resume. Approve and arm are not accepted over ingress.
/// </summary>
public sealed class RuntimeMqttLocalCommandHandler(
    RuntimeDashboardService dashboard,
    RuntimeAgentGate gate,
    ILogger<RuntimeMqttLocalCommandHandler> log)
{
    /// <summary>Text is either a bare command ("run") or JSON {"type":"cancel","payload":"&lt;jobId&gt;","workflowId":1}.</summary>
    public async Task<(bool Success, string Message)> HandleAsync(string text, CancellationToken ct)
    {
        string? type = text.Trim();
        string? payload = null;
        int? workflowId = null;
        if (type.StartsWith('{'))
        {
            try
            {
                using var doc = JsonDocument.Parse(type);
                var root = doc.RootElement;
                type = Str(root, "type") ?? Str(root, "command");
                payload = Str(root, "payload") ?? Str(root, "jobId");
                workflowId = root.TryGetProperty("workflowId", out var w) && w.TryGetInt32(out var id) ? id : null;
            }
            catch (JsonException)
            {
                return (false, "Command is not valid JSON.");
            }
        }

        try
        {
            switch (type?.Trim().ToLowerInvariant())
            {
                case "run":
                    return (true, $"Run started — job {await dashboard.TriggerManualRunAsync(dryRun: false, workflowId, ct)}.");
                case "dryrun":
                    return (true, $"Dry run started — job {await dashboard.TriggerManualRunAsync(dryRun: true, workflowId, ct)}.");
                case "cancel":
                    if (string.IsNullOrWhiteSpace(payload)) return (false, "Cancel command missing jobId payload.");
                    var err = await dashboard.CancelRunAsync(payload);
                    return string.IsNullOrEmpty(err) ? (true, $"Job {payload} cancelled.") : (false, err);
                case "pause":
                    gate.Pause();
                    return (true, "Agent paused.");
                case "resume":
                    gate.Resume();
                    return (true, "Agent resumed.");
                case "approve" or "arm":
                    return (false, "Approve and arm are not accepted over ingress; use the dashboard.");
                default:
                    return (false, $"Unknown command '{type}'.");
            }
        }
        catch (InvalidOperationException ex)
        {
            log.LogWarning("[MqttIngress] Command '{Type}' refused: {Error}", type, ex.Message);
            return (false, ex.Message);
        }
    }

    private static string? Str(JsonElement root, string name) =>
        root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
