/*
 * Keeps a device's liveness timestamp current from MQTT messages. StartAsync launches a background
 * loop that connects to the broker, subscribes to one topic and records the current UTC time for
 * every message the client receives. The loop checks the connection every five seconds and
 * reconnects when it drops, waiting ten seconds after a failed attempt. DisposeAsync sets the flag
 * the loop checks, then disconnects and disposes the client the loop created.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MQTTnet;
using MQTTnet.Protocol;
using Dalsavik.Core.Engine;

namespace Dalsavik.Api.Engine.Heartbeat
{
    /// <summary>
    /// Subscribes to a configurable MQTT topic and records the timestamp of every heartbeat message.
    /// </summary>
    public sealed class MqttHeartbeatAdapter : HeartbeatAdapterBase, IAsyncDisposable
    {
        private readonly string _host;
        private readonly int _port;
        private readonly string? _username;
        private readonly string? _password;
        private readonly string _topic;
        private readonly int _intervalSeconds;
        private readonly ILogger<MqttHeartbeatAdapter> _log;
        /// <summary>
        /// Created inside the connect loop, so it stays null until StartAsync has run, and
        /// DisposeAsync then has nothing to disconnect.
        /// </summary>
        private IMqttClient? _client;
        private Task? _connectTask;
        /// <summary>
        /// Checked by the connect loop on every pass; once DisposeAsync sets it, the loop stops
        /// reconnecting.
        /// </summary>
        private bool _disposed;

        public override string DeviceInstanceId { get; }
        public override string ProtocolType => "MQTT";
        public override int ExpectedIntervalSeconds => _intervalSeconds;

        public MqttHeartbeatAdapter(
            string deviceInstanceId,
            Dictionary<string, object> config,
            ILogger<MqttHeartbeatAdapter>? logger = null)
        {
            DeviceInstanceId = deviceInstanceId;
            _log = logger ?? NullLogger<MqttHeartbeatAdapter>.Instance;
            _host = GetStr(config, "heartbeat:mqtt:host", "localhost") ?? "localhost";
            _port = GetInt(config, "heartbeat:mqtt:port", 1883);
            _username = GetStr(config, "heartbeat:mqtt:username");
            _password = GetStr(config, "heartbeat:mqtt:password");
            _intervalSeconds = GetInt(config, "heartbeat:intervalSeconds", 15);
            // Without a configured topic, a device with id pump-1 listens on
            // devices/pump-1/heartbeat.
            _topic = GetStr(config, "heartbeat:mqtt:topic")
                        ?? $"devices/{deviceInstanceId}/heartbeat";

            _log.LogDebug("[MqttAdapter] Initialized. Device={Id} Topic={Topic} Broker={Host}:{Port}", deviceInstanceId, _topic, _host, _port);
        }

        /// <summary>
        /// Returns at once; connection failures inside the loop are logged and retried rather than
        /// thrown to the caller.
        /// </summary>
        public Task StartAsync(CancellationToken ct = default)
        {
            _connectTask = ConnectAndListenAsync(ct);
            return Task.CompletedTask;
        }

        public async ValueTask DisposeAsync()
        {
            // Set before disconnecting so the loop exits instead of treating the disconnect as a
            // drop and reconnecting.
            _disposed = true;
            if (_client is not null)
            {
                // A failed disconnect is logged and ignored so the client is still disposed.
                try { await _client.DisconnectAsync(); } catch (Exception ex) { _log.LogDebug(ex, "[MqttAdapter] Disconnect failed during dispose for device {Id}.", DeviceInstanceId); }
                _client.Dispose();
            }
        }

        // ── Private ────────────────────────────────────────────────────────────

        private async Task ConnectAndListenAsync(CancellationToken ct)
        {
            var factory = new MqttClientFactory();
            _client = factory.CreateMqttClient();

            // Any message the client receives counts as a heartbeat; topic and payload are not
            // inspected, and the recorded time is when the message arrived here.
            _client.ApplicationMessageReceivedAsync += e =>
            {
                _log.LogDebug("[MqttAdapter] Heartbeat received on {Topic}. Device={Id}", _topic, DeviceInstanceId);
                RecordHeartbeat(DateTime.UtcNow);
                return Task.CompletedTask;
            };

            var builder = new MqttClientOptionsBuilder()
                .WithTcpServer(_host, _port)
                .WithClientId($"dalsavik-hb-{DeviceInstanceId}-{Guid.NewGuid():N}");

            // Credentials are attached only when a username is set; the password may still be
            // null.
            if (!string.IsNullOrEmpty(_username))
                builder = builder.WithCredentials(_username, _password);

            var opts = builder.Build();

            while (!ct.IsCancellationRequested && !_disposed)
            {
                try
                {
                    // The same client and options are reused on every retry, and the subscription
                    // is made again after each successful connect.
                    await _client.ConnectAsync(opts, ct);
                    _log.LogInformation("[MqttAdapter] Connected to MQTT broker {Host}:{Port}. Subscribed to {Topic}", _host, _port, _topic);
                    await _client.SubscribeAsync(_topic, MqttQualityOfServiceLevel.AtMostOnce, ct);

                    // Wait until disconnected or cancelled
                    while (_client.IsConnected && !ct.IsCancellationRequested && !_disposed)
                        await Task.Delay(5_000, ct);
                }
                catch (OperationCanceledException ex) { _log.LogDebug(ex, "[MqttAdapter] Connection loop cancelled for device {Id}.", DeviceInstanceId); break; }
                catch (Exception ex)
                {
                    // Any other failure, such as an unreachable broker, waits ten seconds and then
                    // goes round the outer loop to reconnect.
                    _log.LogWarning(ex, "[MqttAdapter] MQTT connection lost for device '{Id}' (topic: {Topic}). Retrying in 10s.", DeviceInstanceId, _topic);
                    await Task.Delay(10_000, ct).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Falls back to the default when the key is missing or its value is not a string.
        /// </summary>
        private static string? GetStr(Dictionary<string, object> cfg, string key, string? def = null)
            => cfg.TryGetValue(key, out var v) && v is string s ? s : def;

        private static int GetInt(Dictionary<string, object> cfg, string key, int def)
            => cfg.TryGetValue(key, out var v) && int.TryParse(v?.ToString(), out var i) ? i : def;
    }
}
