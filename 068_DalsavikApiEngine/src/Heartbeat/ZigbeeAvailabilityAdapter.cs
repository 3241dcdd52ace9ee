/*
 * Tracks one Zigbee device's availability through the Zigbee2MQTT availability topic on an MQTT
 * broker, and records a heartbeat whenever a message says the device is online. The constructor
 * reads the configuration once. StartAsync hands the work to a background ConnectAndListenAsync
 * task that builds the client, installs the payload handler and reconnects until its token is
 * cancelled or the adapter is disposed. That task shares the _client and _disposed fields with
 * DisposeAsync, which stops the loop and closes the connection.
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
    /// Passively detects Zigbee / Z2M device availability by subscribing to Zigbee2MQTT's
    /// availability topic: zigbee2mqtt/{friendlyName}/availability → payload: "online" or "offline".
    ///
    /// Z2M publishes this topic whenever a device's availability state changes (when configured with
    /// availability: true in Z2M's configuration.yaml). We treat "online" as a successful heartbeat.
    ///
    /// The engine creates one adapter per Zigbee device.
    /// The device instance config must include:
    ///   heartbeat:zigbee:friendlyName — Z2M friendly name (e.g. "Kitchen Light")
    ///   heartbeat:mqtt:host           — MQTT broker hostname
    ///   heartbeat:mqtt:port           — MQTT broker port (default 1883)
    /// Optional:
    ///   heartbeat:intervalSeconds     — heartbeat window in seconds (default 70)
    /// </summary>
    public sealed class ZigbeeAvailabilityAdapter : HeartbeatAdapterBase, IAsyncDisposable
    {
        private readonly string _host;
        private readonly int _port;
        private readonly string _topic;
        private readonly int _intervalSeconds;
        private readonly ILogger<ZigbeeAvailabilityAdapter> _log;
        /// <summary>
        /// The client is created inside ConnectAndListenAsync rather than in the constructor, so it
        /// is null if StartAsync was never called.
        /// </summary>
        private IMqttClient? _client;
        private bool _disposed;

        public override string DeviceInstanceId { get; }
        public override string ProtocolType => "Zigbee/Z2M";
        public override int ExpectedIntervalSeconds => _intervalSeconds;

        public ZigbeeAvailabilityAdapter(
            string deviceInstanceId,
            Dictionary<string, object> config,
            ILogger<ZigbeeAvailabilityAdapter>? logger = null)
        {
            DeviceInstanceId = deviceInstanceId;
            _log = logger ?? NullLogger<ZigbeeAvailabilityAdapter>.Instance;
            _host = GetStr(config, "heartbeat:mqtt:host", "127.0.0.1") ?? "127.0.0.1";
            _port = GetInt(config, "heartbeat:mqtt:port", 1883);
            _intervalSeconds = GetInt(config, "heartbeat:intervalSeconds", 70);
            // The name falls back from the friendly name to "ieeeAddress" and then to the device
            // id, and only string values are taken. With neither key set and device id "dev-1",
            // the topic becomes zigbee2mqtt/dev-1/availability.
            var friendlyName = GetStr(config, "heartbeat:zigbee:friendlyName", null)
                                ?? GetStr(config, "ieeeAddress", null)
                                ?? deviceInstanceId;
            _topic = $"zigbee2mqtt/{friendlyName}/availability";
            _log.LogDebug("[ZigbeeAdapter] Initialized. Device={Id} Topic={Topic} Broker={Host}:{Port}",
                deviceInstanceId, _topic, _host, _port);
        }

        public Task StartAsync(CancellationToken ct = default)
        {
            // Returns a completed task straight away. The discarded loop task keeps running and
            // reports problems only through logging.
            _ = ConnectAndListenAsync(ct);
            return Task.CompletedTask;
        }

        public async ValueTask DisposeAsync()
        {
            // Raising the flag first lets both loops in ConnectAndListenAsync end at their next
            // check rather than reconnecting after the disconnect below.
            _disposed = true;
            if (_client is not null)
            {
                try { await _client.DisconnectAsync(); }
                catch (Exception ex) { _log.LogDebug(ex, "[ZigbeeAdapter] Disconnect failed during dispose for device {Id}.", DeviceInstanceId); }
                _client.Dispose();
            }
            _log.LogDebug("[ZigbeeAdapter] Disposed. Device={Id}", DeviceInstanceId);
        }

        // ── Connection loop ───────────────────────────────────────────────────

        private async Task ConnectAndListenAsync(CancellationToken ct)
        {
            var factory  = new MqttClientFactory();
            _client = factory.CreateMqttClient();

            // Z2M availability payload is plain text "online" / "offline" — can also be JSON:
            //   { "state": "online" }
            _client.ApplicationMessageReceivedAsync += e =>
            {
                var payload = e.ApplicationMessage.ConvertPayloadToString();
                // Two forms are accepted. A quoted "online" anywhere in the text covers JSON such
                // as {"state":"online"}, and the trimmed plain text online, in any case, covers
                // the bare payload. Neither test matches "offline", because the quoted check needs
                // a quote directly before "online".
                if (payload.Contains("\"online\"", StringComparison.OrdinalIgnoreCase)
                    || payload.Trim().Equals("online", StringComparison.OrdinalIgnoreCase))
                {
                    _log.LogDebug("[ZigbeeAdapter] Heartbeat received on {Topic}. Device={Id}", _topic, DeviceInstanceId);
                    RecordHeartbeat(DateTime.UtcNow);
                }
                else
                {
                    _log.LogDebug("[ZigbeeAdapter] Availability message on {Topic}: {Payload} — not counting as heartbeat.", _topic, payload);
                }
                return Task.CompletedTask;
            };

            // The client id puts up to eight leading characters of the device id before a new GUID
            // in N format. For device id "sensor-livingroom" it begins "dalsavik-zhb-sensor-l-",
            // and the Math.Min bound keeps shorter ids from throwing.
            var opts = new MqttClientOptionsBuilder()
                .WithTcpServer(_host, _port)
                // The client ID is built once, so every reconnect attempt reuses the same ID.
                .WithClientId($"dalsavik-zhb-{DeviceInstanceId[..Math.Min(8, DeviceInstanceId.Length)]}-{Guid.NewGuid():N}")
                .WithCleanSession(true)
                .Build();

            while (!ct.IsCancellationRequested && !_disposed)
            {
                try
                {
                    await _client.ConnectAsync(opts, ct);
                    _log.LogInformation("[ZigbeeAdapter] Connected to MQTT broker {Host}:{Port}. Subscribed to {Topic}",
                        _host, _port, _topic);
                    // The subscription is renewed on every pass because a clean session leaves the
                    // broker holding none from earlier connections. At-most-once delivery means a
                    // message lost in transit is not sent again.
                    await _client.SubscribeAsync(_topic, MqttQualityOfServiceLevel.AtMostOnce, ct);
                    // The connection is polled every 5 seconds. A disconnect that throws nothing
                    // ends this inner loop, so the outer loop reconnects immediately rather than
                    // after 15 seconds.
                    while (_client.IsConnected && !ct.IsCancellationRequested && !_disposed)
                        await Task.Delay(5000, ct);
                }
                catch (OperationCanceledException ex)
                {
                    // Cancelling the token during connect, subscribe or the 5 second wait ends the
                    // loop for good instead of retrying.
                    _log.LogDebug(ex, "[ZigbeeAdapter] Connection loop cancelled for device {Id}.", DeviceInstanceId);
                    break;
                }
                catch (Exception ex)
                {
                    // Other errors are retried after a 15 second pause.
                    _log.LogWarning(ex,
                        "[ZigbeeAdapter] MQTT connection lost for device '{Id}' (topic: {Topic}). Retrying in 15s.",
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
        /// The value's string form goes to int.TryParse, so "1884" or a boxed 1884 becomes 1884.
        /// Null, "abc" or a missing key give def.
        /// </summary>
        private static int GetInt(Dictionary<string, object> cfg, string key, int def)
            => cfg.TryGetValue(key, out var v) && int.TryParse(v?.ToString(), out var i) ? i : def;
    }
}
