/*
 * Watches one Z-Wave device's availability by listening on an MQTT status topic, and records a
 * heartbeat whenever a status message reports the device as up. The constructor resolves broker
 * host, port, interval and topic from the config dictionary. StartAsync then launches
 * ConnectAndListenAsync in the background, which creates the client, attaches the message handler
 * and keeps reconnecting until cancellation or disposal. DisposeAsync shares _client and _disposed
 * with that loop: it raises the flag the loop polls and then disconnects the client.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MQTTnet;
using MQTTnet.Protocol;
using Dalsavik.Core.Engine;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Dalsavik.Api.Engine.Heartbeat
{
    /// <summary>
    /// Passively detects Z-Wave device availability via zwave2mqtt's status topic:
    /// zwave2mqtt/{nodeName}/status → payload: { "time": ..., "value": true/false }
    ///
    /// We treat "value":true as a successful heartbeat.
    ///
    /// The engine creates one adapter per Z-Wave device.
    /// Device instance config must include:
    ///   heartbeat:zwave:nodeId  — zwave2mqtt node ID or location/name
    ///   heartbeat:mqtt:host     — MQTT broker hostname
    ///   heartbeat:mqtt:port     — MQTT broker port (default 1883)
    /// Optional:
    ///   heartbeat:intervalSeconds — heartbeat window in seconds (default 70)
    /// </summary>
    public sealed class ZWaveAvailabilityAdapter : HeartbeatAdapterBase, IAsyncDisposable
    {
        private readonly string _host;
        private readonly int _port;
        private readonly string _topic;
        private readonly int _intervalSeconds;
        private readonly ILogger<ZWaveAvailabilityAdapter> _log;
        /// <summary>
        /// This stays null until ConnectAndListenAsync creates it, and DisposeAsync checks for that
        /// before disconnecting.
        /// </summary>
        private IMqttClient? _client;
        /// <summary>
        /// Only DisposeAsync sets this flag, and both loops in ConnectAndListenAsync stop at their
        /// next check once it is set.
        /// </summary>
        private bool _disposed;

        public override string DeviceInstanceId { get; }
        public override string ProtocolType => "Z-Wave/MQTT";
        public override int ExpectedIntervalSeconds => _intervalSeconds;

        public ZWaveAvailabilityAdapter(
            string deviceInstanceId,
            Dictionary<string, object> config,
            ILogger<ZWaveAvailabilityAdapter>? logger = null)
        {
            DeviceInstanceId = deviceInstanceId;
            _log = logger ?? NullLogger<ZWaveAvailabilityAdapter>.Instance;
            _host = GetStr(config, "heartbeat:mqtt:host", "127.0.0.1") ?? "127.0.0.1";
            _port = GetInt(config, "heartbeat:mqtt:port", 1883);
            _intervalSeconds = GetInt(config, "heartbeat:intervalSeconds", 70);
            // Three keys are tried in turn, then the device id. GetStr returns a value only if it
            // is a string, so a boxed int in { "nodeId": 5 } is skipped. The lookup then falls
            // through to "address", and to the device id if that key is also absent.
            var nodeId = GetStr(config, "heartbeat:zwave:nodeId", null)
                         ?? GetStr(config, "nodeId", null)
                         ?? GetStr(config, "address", deviceInstanceId)
                         ?? deviceInstanceId;
            _topic = $"zwave2mqtt/{nodeId}/status";
            _log.LogDebug("[ZWaveAdapter] Initialized. Device={Id} Topic={Topic} Broker={Host}:{Port}",
                deviceInstanceId, _topic, _host, _port);
        }

        public Task StartAsync(CancellationToken ct = default)
        {
            // The loop task is discarded and the method returns at once. Callers learn nothing
            // about whether the broker was reached, and connection failures show up only in the
            // log.
            _ = ConnectAndListenAsync(ct);
            return Task.CompletedTask;
        }

        public async ValueTask DisposeAsync()
        {
            // The flag is set before disconnecting so that the loop sees it once the client drops
            // or its current delay ends, and stops instead of reconnecting.
            _disposed = true;
            if (_client is not null)
            {
                try { await _client.DisconnectAsync(); }
                catch (Exception ex) { _log.LogDebug(ex, "[ZWaveAdapter] Disconnect failed during dispose for device {Id}.", DeviceInstanceId); }
                _client.Dispose();
            }
            _log.LogDebug("[ZWaveAdapter] Disposed. Device={Id}", DeviceInstanceId);
        }

        // ── Connection loop ───────────────────────────────────────────────────

        private async Task ConnectAndListenAsync(CancellationToken ct)
        {
            var factory  = new MqttClientFactory();
            _client = factory.CreateMqttClient();

            // zwave2mqtt status payload: { "time": 12345678, "value": true/false }
            _client.ApplicationMessageReceivedAsync += e =>
            {
                var payload = e.ApplicationMessage.ConvertPayloadToString();
                // This is a substring test that ignores case rather than a JSON parse.
                // {"time":12345678,"value":true} counts as a heartbeat, while
                // {"time":12345678,"value":false} is only logged.
                if (payload.Contains("\"value\":true", StringComparison.OrdinalIgnoreCase))
                {
                    _log.LogDebug("[ZWaveAdapter] Heartbeat received on {Topic}. Device={Id}", _topic, DeviceInstanceId);
                    RecordHeartbeat(DateTime.UtcNow);
                }
                else
                {
                    _log.LogDebug("[ZWaveAdapter] Status message on {Topic}: {Payload} — not counting as heartbeat.", _topic, payload);
                }
                return Task.CompletedTask;
            };

            // The client id is the first eight characters of the device id, or fewer, followed by
            // a hyphen-free GUID; Math.Min keeps the slice from throwing on shorter ids. A clean
            // session means the broker keeps no subscription between connections.
            var opts = new MqttClientOptionsBuilder()
                .WithTcpServer(_host, _port)
                // The client ID is built once, so every reconnect attempt reuses the same ID.
                .WithClientId($"dalsavik-zwavehb-{DeviceInstanceId[..Math.Min(8, DeviceInstanceId.Length)]}-{Guid.NewGuid():N}")
                .WithCleanSession(true)
                .Build();

            while (!ct.IsCancellationRequested && !_disposed)
            {
                try
                {
                    await _client.ConnectAsync(opts, ct);
                    _log.LogInformation("[ZWaveAdapter] Connected to MQTT broker {Host}:{Port}. Subscribed to {Topic}",
                        _host, _port, _topic);
                    // The subscription is repeated after every connect because the clean session
                    // discards earlier subscriptions.
                    await _client.SubscribeAsync(_topic, MqttQualityOfServiceLevel.AtMostOnce, ct);
                    // The connection is checked every 5 seconds. If it drops without an exception,
                    // the outer loop reconnects at once and skips the 15 second pause.
                    while (_client.IsConnected && !ct.IsCancellationRequested && !_disposed)
                        await Task.Delay(5000, ct);
                }
                catch (OperationCanceledException ex)
                {
                    _log.LogDebug(ex, "[ZWaveAdapter] Connection loop cancelled for device {Id}.", DeviceInstanceId);
                    break;
                }
                catch (Exception ex)
                {
                    // Any other failure while connecting or subscribing waits 15 seconds before
                    // the next attempt. Cancellation during that wait ends the loop.
                    _log.LogWarning(ex,
                        "[ZWaveAdapter] MQTT connection lost for device '{Id}' (topic: {Topic}). Retrying in 15s.",
                        DeviceInstanceId, _topic);
                    try { await Task.Delay(15_000, ct); }
                    catch (OperationCanceledException) { break; }
                }
            }
        }

        // ── Helpers ───────────────────────────────────────────────────────────

        private static string? GetStr(Dictionary<string, object> cfg, string key, string? def)
            => cfg.TryGetValue(key, out var v) && v is string s ? s : def;

        /// <summary>
        /// Any value whose ToString parses as an int is accepted, so "1883" and a boxed 1883 both
        /// work. Null, "70.5" or a missing key fall back to def.
        /// </summary>
        private static int GetInt(Dictionary<string, object> cfg, string key, int def)
            => cfg.TryGetValue(key, out var v) && int.TryParse(v?.ToString(), out var i) ? i : def;
    }
}
