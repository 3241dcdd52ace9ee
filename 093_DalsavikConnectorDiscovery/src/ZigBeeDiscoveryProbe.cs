using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using MQTTnet;
using Dalsavik.Core.Discovery;

namespace Dalsavik.Connector.Discovery;

/// <summary>
/// Discovery probe for ZigBee assets.
///
/// Primary path:  connect to a running Zigbee2MQTT instance on
///                <c>mqtt://&lt;host&gt;:&lt;port&gt;</c>, subscribe to the retained
///                <c>zigbee2mqtt/bridge/devices</c> topic, and emit every non-coordinator
///                device with its full Z2M metadata (vendor / model / friendly_name /
///                network_address). The user then matches the IEEE address against
///                what their Z2M dashboard shows.
/// Fallback path: serial-port enumeration that flags serial ports (optionally filtered
///                by name) as ZigBee coordinator candidates. Useful when Z2M isn't running yet.
/// </summary>
public sealed class ZigBeeDiscoveryProbe : IDiscoveryProbe, IDiscoveryProbeMetadata
{
    private readonly ILogger<ZigBeeDiscoveryProbe> _log;

    public ZigBeeDiscoveryProbe(ILogger<ZigBeeDiscoveryProbe> logger)
    {
        _log = logger;
    }

    // -- IDiscoveryProbeMetadata --------------------------------------------------

    public string Protocol    => "zigbee";
    public string DisplayName => "ZigBee";
    public string Icon        => "⚡";
    public string BadgeColor  => "bg-yellow-100 text-yellow-700";

    public IReadOnlyList<DiscoveryOptionDescriptor> SupportedOptions => new[]
    {
        new DiscoveryOptionDescriptor
        {
            // This key must match the one read in ProbeSerialPorts, or the filter is silently
            // ignored.
            Key         = "zigbee.portFilter",
            Label       = "Port filter (e.g. COM, ttyUSB, ttyACM)",
            Type        = "text",
            Placeholder = "COM  or  ttyUSB",
        },
    };

    // -- IDiscoveryProbe ----------------------------------------------------------

    public async Task ProbeAsync(
        DiscoveryOptions options,
        Action<DiscoveredDevice> onFound,
        CancellationToken ct)
    {
        // The broker and port defaults here repeat the ones in TryProbeViaMqttAsync, so both must
        // change together or the log will show a different target from the one used.
        _log.LogInformation("[ZigBeeProbe] Starting probe. Broker={Broker}:{Port}",
            string.IsNullOrWhiteSpace(options.MqttBroker) ? "127.0.0.1" : options.MqttBroker,
            options.MqttPort > 0 ? options.MqttPort : 1883);

        // -- Primary: attach to a running Zigbee2MQTT ------------------------
        if (await TryProbeViaMqttAsync(options, onFound, ct, _log))
            return;

        _log.LogInformation("[ZigBeeProbe] MQTT primary path failed. Falling back to serial ports.");

        // -- Fallback: serial-port enumeration ------------------------------
        // Skipped when the serial probe runs as well (no protocol filter, or
        // Protocols contains "serial"). Otherwise overlapping probes
        // (e.g. SerialDiscoveryProbe finds the same port too) just
        // produce duplicate cards.
        if (options.Protocols.Count == 0 ||
            options.Protocols.Contains("serial", StringComparer.OrdinalIgnoreCase))
        {
            _log.LogDebug("[ZigBeeProbe] Serial probe is active — skipping fallback to avoid duplicates.");
            return;
        }

        // Serial fallback runs only when a protocol filter is set and it excludes "serial".
        ProbeSerialPorts(options, onFound, ct);
    }

    // -- MQTT primary path ---------------------------------------------------

    private static async Task<bool> TryProbeViaMqttAsync(
        DiscoveryOptions options,
        Action<DiscoveredDevice> onFound,
        CancellationToken ct,
        ILogger log)
    {
        var broker = string.IsNullOrWhiteSpace(options.MqttBroker) ? "127.0.0.1" : options.MqttBroker;
        var port   = options.MqttPort > 0 ? options.MqttPort : 1883;

        // The random client id keeps this session from colliding with another client that uses the
        // same id. A clean session leaves no subscription behind on the broker.
        var factory = new MqttClientFactory();
        using var client = factory.CreateMqttClient();

        var mqttOptions = new MqttClientOptionsBuilder()
            .WithTcpServer(broker, port)
            .WithClientId("dalsavik-zb-disc-" + Guid.NewGuid().ToString("N"))
            .WithCleanSession(true)
            .Build();

        try
        {
            await client.ConnectAsync(mqttOptions, ct);
        }
        catch (Exception ex)
        {
            // Any connect failure, including cancellation, returns false so the caller can fall
            // back to serial enumeration.
            log.LogDebug(ex, "[ZigBeeProbe] MQTT broker {Broker}:{Port} unreachable: {Msg}", broker, port, ex.Message);
            return false;
        }

        // RunContinuationsAsynchronously keeps the code awaiting this task from running inline on
        // the MQTT client's receive callback when TrySetResult completes it.
        var tcs = new TaskCompletionSource<Z2MDevice[]?>(TaskCreationOptions.RunContinuationsAsynchronously);

        // The handler is attached before subscribing, so the retained message the broker sends
        // right after the subscription cannot arrive with no handler in place.
        client.ApplicationMessageReceivedAsync += e =>
        {
            if (e.ApplicationMessage.Topic == "zigbee2mqtt/bridge/devices")
            {
                try
                {
                    var payload = Encoding.UTF8.GetString(e.ApplicationMessage.Payload);
                    var devices = JsonSerializer.Deserialize<Z2MDevice[]>(payload);
                    // TrySetResult means the first bridge/devices message wins and later
                    // republishes are ignored without throwing. A JSON payload of null yields a
                    // null array, which is then handled like an empty list.
                    tcs.TrySetResult(devices);
                }
                catch (JsonException jex)
                {
                    log.LogDebug(jex, "[ZigBeeProbe] bridge/devices payload parse failed.");
                    // A malformed payload completes the wait with null instead of leaving it to
                    // hit the timeout.
                    tcs.TrySetResult(null);
                }
            }
            return Task.CompletedTask;
        };

        try
        {
            // QoS 0 — the topic is retained, so single delivery is enough and we
            // don't pay for QoS 1 ack round-trips on the wire.
            await client.SubscribeAsync("zigbee2mqtt/bridge/devices",
                MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce, ct);

            // Waits at most 4 seconds for the retained list. Linking with ct means caller
            // cancellation also lands in the catch below and returns false rather than throwing.
            using var waitCts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            using var linked  = CancellationTokenSource.CreateLinkedTokenSource(ct, waitCts.Token);

            Z2MDevice[]? devices;
            try
            {
                // WaitAsync only stops this wait when the token fires; the subscription stays open
                // until the finally block disconnects.
                devices = await tcs.Task.WaitAsync(linked.Token);
            }
            catch (OperationCanceledException)
            {
                log.LogDebug("[ZigBeeProbe] Timed out waiting for bridge/devices message — Z2M may not be running.");
                return false;
            }

            // An empty or null list counts as failure, so the serial fallback can still run.
            if (devices is null || devices.Length == 0)
            {
                log.LogDebug("[ZigBeeProbe] bridge/devices payload was empty — no Zigbee devices paired.");
                return false;
            }

            foreach (var d in devices)
            {
                // Cancellation during emission throws, unlike cancellation during the wait, which
                // returns false.
                ct.ThrowIfCancellationRequested();

                // Coordinator is internal Z2M bookkeeping, not a downstream device.
                if (string.Equals(d.Type, "Coordinator", StringComparison.OrdinalIgnoreCase))
                    continue;

                // If friendly_name is missing but ieee_address is present, friendlyName equals
                // ieee, and the composed-label branch below runs. If both are missing, "Unknown"
                // never equals the empty ieee, so the else branch runs.
                var friendlyName = d.FriendlyName ?? d.IeeeAddress ?? "Unknown";
                var description  = d.Definition?.Description ?? d.ModelId ?? string.Empty;
                var vendor       = d.Definition?.Vendor      ?? d.Manufacturer ?? string.Empty;
                var model        = d.Definition?.Model       ?? d.ModelId ?? string.Empty;
                var ieee         = d.IeeeAddress ?? string.Empty;

                // ── Compose a friendly label ────────────────────────────────────────
                // While the friendly_name is still the raw IEEE address, build
                // "Vendor Model – Description" instead. A friendly_name the user has
                // set is kept, with the description appended in parentheses.
                string composedName;
                // Example: vendor "A", model "B", description "C" gives "A B – C". With vendor and
                // model both "A", the model is dropped, giving "A – C". With no vendor, model or
                // description, the IEEE address alone is used.
                if (string.Equals(friendlyName, ieee, StringComparison.OrdinalIgnoreCase))
                {
                    var bits = new List<string>();
                    if (!string.IsNullOrWhiteSpace(vendor)) bits.Add(vendor);
                    if (!string.IsNullOrWhiteSpace(model) &&
                        !string.Equals(model, vendor, StringComparison.OrdinalIgnoreCase))
                        bits.Add(model);
                    composedName = bits.Count > 0 ? string.Join(" ", bits) : ieee;
                    if (!string.IsNullOrWhiteSpace(description))
                        composedName += " – " + description;
                }
                else
                {
                    composedName = string.IsNullOrWhiteSpace(description)
                        ? friendlyName
                        : friendlyName + " (" + description + ")";
                }

                var meta = new Dictionary<string, string>
                {
                    ["ieeeAddress"] = d.IeeeAddress ?? string.Empty,
                    ["networkAddr"] = d.NetworkAddress?.ToString("X4") ?? string.Empty,
                    ["type"]        = d.Type ?? string.Empty,
                    ["vendor"]      = vendor,
                    ["model"]       = model,
                    ["description"] = description,
                    ["source"]      = "zigbee2mqtt",
                };

                onFound(new DiscoveredDevice
                {
                    DiscoveryKey       = "zigbee:" + d.IeeeAddress,
                    Protocol           = "zigbee",
                    Address            = d.IeeeAddress ?? string.Empty,
                    FriendlyName       = composedName,
                    SuggestedConnectorId = "zigbee",
                    Metadata           = meta,
                });
            }

            return true;
        }
        finally
        {
            // Best-effort disconnect — never let a teardown error mask the real
            // outcome (especially the early-return path, where we already know
            // whether Z2M gave us anything useful).
            try
            {
                // Uses its own 3-second token rather than ct, so a disconnect is still attempted
                // after the caller cancelled.
                using var disconnectCts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                await client.DisconnectAsync(cancellationToken: disconnectCts.Token);
            }
            catch (Exception dex)
            {
                log.LogDebug(dex, "[ZigBeeDiscoveryProbe] MQTT disconnect failed (best effort).");
            }
        }
    }

    // -- Serial fallback -----------------------------------------------------

    private static void ProbeSerialPorts(
        DiscoveryOptions options,
        Action<DiscoveredDevice> onFound,
        CancellationToken ct)
    {
        // A missing, empty or whitespace-only filter disables filtering.
        var portFilterRaw = options.ExtraOptions?.GetValueOrDefault("zigbee.portFilter")?.Trim();
        var portFilter = string.IsNullOrWhiteSpace(portFilterRaw) ? null : portFilterRaw;

        // Every port that passes the filter is reported as a candidate. No port is opened to
        // confirm that a coordinator is attached. If the machine has no ports, nothing is
        // reported.
        foreach (var portName in SerialPort.GetPortNames())
        {
            ct.ThrowIfCancellationRequested();

            // The filter is a case-insensitive substring match, so "usb" matches "/dev/ttyUSB0".
            if (portFilter is not null &&
                !portName.Contains(portFilter, StringComparison.OrdinalIgnoreCase))
                continue;

            onFound(new DiscoveredDevice
            {
                DiscoveryKey         = "zigbee:port:" + portName,
                Protocol             = "zigbee",
                Address              = portName,
                FriendlyName         = "Zigbee adapter on " + portName,
                SuggestedConnectorId = "zigbee",
                Metadata             = new Dictionary<string, string>
                {
                    ["portName"] = portName,
                    ["note"]     = "coordinator candidate — start Zigbee2MQTT to see paired devices",
                },
            });
        }
    }

    // -- Z2M payload shape ---------------------------------------------------

    /// <summary>
    /// Subset of the Zigbee2MQTT <c>bridge/devices</c> schema we care about.
    /// Z2M publishes a single retained JSON array on this topic with one entry
    /// per known device (including the coordinator with network_address 0).
    /// </summary>
    private sealed class Z2MDevice
    {
        [System.Text.Json.Serialization.JsonPropertyName("ieee_address")]
        public string? IeeeAddress { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("friendly_name")]
        public string? FriendlyName { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("type")]
        public string? Type { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("model_id")]
        public string? ModelId { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("manufacturer")]
        public string? Manufacturer { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("network_address")]
        public int? NetworkAddress { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("definition")]
        public Z2MDefinition? Definition { get; set; }
    }

    private sealed class Z2MDefinition
    {
        [System.Text.Json.Serialization.JsonPropertyName("vendor")]
        public string? Vendor { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("model")]
        public string? Model { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("description")]
        public string? Description { get; set; }
    }
}
