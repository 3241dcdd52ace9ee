using System.IO.Ports;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Discovery;

namespace Dalsavik.Connector.Discovery;

/// <summary>
/// Discovery probe for the Dalsavik ZWave connector.
///
/// <para>
/// Primary path (online and active): queries the Z-Wave JS UI REST API
/// ({@code GET /api/nodes}) on the configured port (default 8091) to enumerate
/// actively paired nodes. Returns multiple {@link DiscoveredDevice} entries —
/// one per node.
/// </para>
///
/// <para>
/// Fallback path (offline/controller not running): enumerates
/// {@link SerialPort.GetPortNames()} entries filtered by the one-key
/// {@code zwave.portFilter} option. The filter expresses Z-Wave controller
/// intent — serial port enumeration alone cannot confirm a Z-Wave stick is
/// physically attached, but it is the correct fallback when Z-Wave JS UI
/// has never been started. Only one device per active port is returned
/// (controller candidate). This is an explicit fallback.
/// </para>
///
/// <para>
/// Options (DiscoveryOptions.ExtraOptions, descriptors in SupportedOptions):
/// <c>zwave.apiPort</c> — Z-Wave JS UI REST API port (default 8091).
/// </para>
/// </summary>
public sealed class ZWaveDiscoveryProbe : IDiscoveryProbe, IDiscoveryProbeMetadata
{
    private readonly ILogger<ZWaveDiscoveryProbe> _log;

    public ZWaveDiscoveryProbe(ILogger<ZWaveDiscoveryProbe> logger)
    {
        _log = logger;
    }

    public string Protocol    => "zwave";
    public string DisplayName => "Z-Wave";
    public string Icon        => "\uD83D\uDCF3"; // 📳
    public string BadgeColor  => "bg-violet-100 text-violet-700";

    // One-key domain-object filter.
    // Serial port filter is declared for the fallback enumeration path (Z-Wave
    // controller candidates). The node count is discovered from the REST API.
    public IReadOnlyList<DiscoveryOptionDescriptor> SupportedOptions =>
    [
        new()
        {
            Key         = "zwave.apiPort",
            Label       = "Z-Wave JS UI port (default: 8091)",
            Type        = "number",
            Placeholder = "8091"
        },
        new()
        {
            Key         = "zwave.portFilter",
            Label       = "Serial port filter — fallback only (e.g. COM, ttyUSB)",
            Type        = "text",
            Placeholder = "COM  or  ttyUSB"
        }
    ];

    public async Task ProbeAsync(
        DiscoveryOptions options,
        Action<DiscoveredDevice> onFound,
        CancellationToken ct)
    {
        // A missing, blank or non-numeric value falls back to 8091. Any parsed int is used as is,
        // so an out-of-range port such as 70000 makes the Uri constructor below throw, outside the
        // REST catch.
        int apiPort = int.TryParse(
            options.ExtraOptions?.GetValueOrDefault("zwave.apiPort")?.Trim(),
            out int parsed) ? parsed : 8091;

        _log.LogInformation(
            "[ZWaveProbe] Starting probe. REST port={Port}", apiPort);

        // Primary path: REST API.
        bool restSucceeded = await TryProbeViaRestAsync(apiPort, onFound, ct, _log);

        // Nodes are reported as they are read, so on success the serial fallback is skipped to
        // avoid also listing the controller's port.
        if (restSucceeded)
        {
            return;
        }

        // Fallback path: serial port enumeration filtered by Z-Wave stick intent.
        // This fallback activates when Z-Wave JS UI is offline or unreachable,
        // so it is still possible to discover a Z-Wave adapter in its pre-configuration state.
        _log.LogInformation(
            "[ZWaveProbe] REST primary path failed. Falling back to serial ports.");

        ProbeSerialPorts(options, onFound, ct);
    }

    // ── primary probe ────────────────────────────────────────────────────────

    private static async Task<bool> TryProbeViaRestAsync(
        int apiPort,
        Action<DiscoveredDevice> onFound,
        CancellationToken ct,
        ILogger log)
    {
        // A new client per probe, disposed on return. The 5 s timeout bounds how long an absent
        // service delays the fallback; a timeout surfaces as TaskCanceledException.
        using var http = new HttpClient
        {
            BaseAddress = new Uri($"http://127.0.0.1:{apiPort}"),
            Timeout     = TimeSpan.FromSeconds(5)
        };

        try
        {
            var nodesResponse = await http.GetFromJsonAsync<ZWaveNodesResponse>(
                "/api/nodes", ct);

            // An empty node list or success=false counts as failure, so the serial fallback still
            // runs when the service answers but has nothing paired. If the only node is the
            // controller, this passes, nothing is reported and the fallback is skipped.
            if (nodesResponse is null || !nodesResponse.Success || nodesResponse.Data is null
                || nodesResponse.Data.Length == 0)
            {
                log.LogDebug("[ZWaveProbe] REST /api/nodes returned empty or unsuccessful response.");
                return false;
            }

            // Skip the controller node itself (isControllerNode: true).
            var actualNodes = nodesResponse.Data
                .Where(n => !n.IsControllerNode)
                .ToArray();

            log.LogInformation(
                "[ZWaveProbe] Found {Count} Z-Wave node(s) via REST (port {Port}).",
                actualNodes.Length, apiPort);

            // Iterates the full node array, not actualNodes, so the controller check below must
            // stay; it keeps the callback count equal to the logged Count.
            foreach (var node in nodesResponse.Data)
            {
                ct.ThrowIfCancellationRequested();

                // Filter out the controller node itself, only surface actual devices.
                if (node.IsControllerNode) { continue; }

                // Display name precedence is name, then label, then a generated "Z-Wave Node 5"
                // for node 5. An empty name string is kept, because only null falls through.
                string displayName = node.Name ?? node.Label ?? $"Z-Wave Node {node.NodeId}";

                onFound(new DiscoveredDevice
                {
                    DiscoveryKey        = $"zwave:node:{node.NodeId}",
                    Protocol            = "zwave",
                    Address             = node.NodeId.ToString(),
                    FriendlyName        = displayName,
                    SuggestedConnectorId = "zwave",
                    Metadata = new Dictionary<string, string>
                    {
                        ["nodeId"]       = node.NodeId.ToString(),
                        ["name"]         = displayName,
                        ["label"]        = node.Label        ?? string.Empty,
                        ["manufacturer"] = node.Manufacturer  ?? string.Empty,
                        ["productType"]  = node.ProductType   ?? string.Empty,
                        ["zwaveClass"]   = node.DeviceClass?.Basic ?? string.Empty,
                        ["source"]       = "zwavejs-ui"
                    }
                });
            }

            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                     or OperationCanceledException or JsonException)
        {
            log.LogDebug(
                ex,
                "[ZWaveProbe] Z-Wave JS UI REST API not reachable on port {Port}: {Msg}",
                apiPort, ex.Message);
            return false;
        }
    }

    // ── fallback probe ───────────────────────────────────────────────────────

    private static void ProbeSerialPorts(
        DiscoveryOptions options,
        Action<DiscoveredDevice> onFound,
        CancellationToken ct)
    {
        // zwave.portFilter expresses Z-Wave controller intent.
        // Without Z-Wave JS UI running we cannot enumerate nodes, but we can identify
        // candidate serial ports that a Z-Wave stick is likely attached to.
        string filter = options.ExtraOptions?
            .GetValueOrDefault("zwave.portFilter")?.Trim() ?? string.Empty;

        // With no filter the fallback reports nothing. Listing every serial port would say nothing
        // about Z-Wave intent.
        if (string.IsNullOrEmpty(filter))
        {
            return;
        }

        // Substring match, case-insensitive: "tty" matches "/dev/ttyUSB0" and "/dev/ttyS0" alike.
        // Each matching port is one candidate; port names are not deduplicated.
        foreach (string portName in SerialPort.GetPortNames()
                                              .Where(p => p.Contains(
                                                  filter,
                                                  StringComparison.OrdinalIgnoreCase)))
        {
            ct.ThrowIfCancellationRequested();

            onFound(new DiscoveredDevice
            {
                DiscoveryKey         = $"zwave:port:{portName}",
                Protocol             = "zwave",
                Address              = portName,
                FriendlyName         = $"Z-Wave controller candidate ({portName})",
                SuggestedConnectorId = "zwave",
                Metadata = new Dictionary<string, string>
                {
                    ["portName"] = portName,
                    ["note"]     = "Serial port — start Z-Wave JS UI to see paired nodes"
                }
            });
        }
    }

    // ── HTTP response models ──────────────────────────────────────────────────

    /// <summary>
    /// Z-Wave JS UI REST API /api/nodes response.
    /// Returns array of nodes with nodeId, name, and deviceClass fields.
    /// </summary>
    private sealed class ZWaveNodesResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("data")]
        public ZWaveNode[]? Data { get; set; }
    }

    /// <summary>
    /// Individual Z-Wave node from /api/nodes response.
    /// Captures nodeId (mandatory), name (preferred display), label (fallback),
    /// and deviceClass (used to classify actuators and sensors).
    /// </summary>
    private sealed class ZWaveNode
    {
        /// <summary>
        /// A missing nodeId deserializes to 0, giving key "zwave:node:0".
        /// </summary>
        [JsonPropertyName("nodeId")]
        public int NodeId { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("label")]
        public string? Label { get; set; }

        [JsonPropertyName("manufacturer")]
        public string? Manufacturer { get; set; }

        [JsonPropertyName("productType")]
        public string? ProductType { get; set; }

        /// <summary>
        /// A missing flag deserializes to false, so such a node is reported as a device.
        /// </summary>
        [JsonPropertyName("isControllerNode")]
        public bool IsControllerNode { get; set; }

        [JsonPropertyName("deviceClass")]
        public ZWaveDeviceClass? DeviceClass { get; set; }
    }

    /// <summary>Z-Wave device class as reported by Z-Wave JS UI.</summary>
    private sealed class ZWaveDeviceClass
    {
        /// <summary>Basic device class: Binary Switch, Multilevel Switch, Binary Sensor, Analog Sensor, etc.</summary>
        [JsonPropertyName("basic")]
        public string? Basic { get; set; }
    }
}
