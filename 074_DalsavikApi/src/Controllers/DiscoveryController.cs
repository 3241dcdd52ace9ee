/*
 * Serves the api/discovery endpoints. Read endpoints project the registered probes, firmware
 * adapters and device profiles into anonymous JSON shapes. A bridge check tests TCP reachability
 * on the loopback addresses. Start and stop calls hand discovery scans to the discovery engine.
 * The private helpers do three jobs: FindExistingDevice matches a connector and address against
 * the device registry; BuildConfiguration turns a discovered device plus an accept request into a
 * configuration dictionary with protocol-specific heartbeat keys; GetLanIpAddress picks the host
 * IP that those keys point devices at.
 */
using Microsoft.AspNetCore.Mvc;
using Dalsavik.Api.Engine;
using Dalsavik.Api.Services;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Discovery;
using Dalsavik.Core.Events;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using System.Net.Sockets;
namespace Dalsavik.Api.Controllers
{
    /// <summary>
    /// Holds no state of its own beyond the constructor-injected services, so each request works
    /// only through those dependencies.
    /// </summary>
    [ApiController]
    [Route("api/discovery")]
    public class DiscoveryController : ControllerBase
    {
        /// <summary>
        /// Owns discovery sessions; Start and Stop forward to it and only shape its results into
        /// responses.
        /// </summary>
        private readonly IDiscoveryEngine _discovery;
        /// <summary>
        /// Every registered probe; GetProtocols enumerates this sequence once per call.
        /// </summary>
        private readonly IEnumerable<IDiscoveryProbe> _probes;
        /// <summary>
        /// Device registry, read through the _deviceRegistry alias at the end of the class when
        /// looking for duplicates.
        /// </summary>
        private readonly Dalsavik.Core.Engine.IDeviceInstanceRegistry _devices;
        private readonly Dalsavik.Core.Discovery.IDeviceProfileCatalog _profileCatalog;
        private readonly Dalsavik.Core.Discovery.IFirmwareAdapterRegistry _firmwareAdapters;
        private readonly Dalsavik.Core.Engine.IUserSessionService _sessions;
        private readonly Dalsavik.Core.Engine.IStudioFeatureService _features;
        /// <summary>
        /// Source for the Runtime:ControlPlaneUrl, ZWave:ApiPort and CanBus:ForceSimulation values
        /// that BuildConfiguration reads when it is passed this instance.
        /// </summary>
        private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
        private readonly Microsoft.Extensions.Logging.ILogger<DiscoveryController> _log;
        /// <summary>
        /// Only stores the dependencies; no argument is checked here.
        /// </summary>
        public DiscoveryController(IDiscoveryEngine discoveryEngine, IEnumerable<IDiscoveryProbe> probes, Dalsavik.Core.Engine.IDeviceInstanceRegistry deviceRegistry, Dalsavik.Core.Discovery.IDeviceProfileCatalog profileCatalog, Dalsavik.Core.Discovery.IFirmwareAdapterRegistry firmwareAdapters, Dalsavik.Core.Engine.IUserSessionService sessions, Dalsavik.Core.Engine.IStudioFeatureService features, Microsoft.Extensions.Configuration.IConfiguration configuration, Microsoft.Extensions.Logging.ILogger<DiscoveryController> logger)
        { _discovery = discoveryEngine; _probes = probes; _devices = deviceRegistry; _profileCatalog = profileCatalog; _firmwareAdapters = firmwareAdapters; _sessions = sessions; _features = features; _configuration = configuration; _log = logger; }
        // ────────────────────────────────────────────────────────────────────────
        // GET api/discovery/protocols
        // ────────────────────────────────────────────────────────────────────────
        /// <summary>List all registered probe protocols and their UI metadata.</summary>
        [HttpGet("protocols")]
        public IActionResult GetProtocols()
        {
            // Select is lazy, so the probes are projected while the response is serialized rather
            // than at this line.
            var protocols = _probes.Select(p =>
            {
                // Use strongly-typed metadata when the probe provides it,
                // fall back to empty/default values if not.
                var meta = p as IDiscoveryProbeMetadata;
                // A probe without metadata falls back to its Protocol as display name, an empty
                // icon, a gray badge class string and no options, so the UI always gets the same
                // fields.
                return new
                {
                    protocol       = p.Protocol,
                    displayName    = meta?.DisplayName    ?? p.Protocol,
                    icon           = meta?.Icon           ?? string.Empty,
                    badgeColor     = meta?.BadgeColor     ?? "bg-gray-100 text-gray-600",
                    supportedOptions = meta?.SupportedOptions ?? Array.Empty<Dalsavik.Core.Discovery.DiscoveryOptionDescriptor>()
                };
            });
            return Ok(protocols);
        }
        /// <summary>Check whether the MQTT bridge on localhost is reachable via a TCP connection.</summary>
        [HttpGet("check-bridge")]
        public async Task<IActionResult> CheckBridge(
            [FromQuery] string host = "localhost",
            [FromQuery] int port = 1883)
        {
            // Constant patterns compare strings exactly, so "LOCALHOST" or "::1" is rejected here;
            // the host value only gates the request and is never used for the connection.
            if (host is not ("localhost" or "127.0.0.1"))
                return BadRequest(new { error = "Only localhost is supported." });
            // Port 0, negative values and values above 65535 are refused before any socket is
            // opened.
            if (port is < 1 or > 65535) return BadRequest(new { error = "Invalid port." });
            // 127.0.0.1 and ::1 are tried explicitly because "localhost" can resolve
            // differently depending on the broker's listen configuration.
            foreach (var address in new[] { "127.0.0.1", "::1" })
            {
                // Each address gets its own TcpClient, and any synchronous exception from
                // ConnectAsync is logged at debug level so the next address is still tried.
                try
                {
                    // The using declaration disposes the client at the end of every iteration,
                    // which also abandons a connect still pending after the timeout.
                    using var tcp    = new System.Net.Sockets.TcpClient();
                    var connectTask  = tcp.ConnectAsync(address, port);
                    // Races the connect against a 3000 ms delay, so one unresponsive address costs
                    // at most three seconds and the whole check about six.
                    var winner       = await Task.WhenAny(connectTask, Task.Delay(3000));
                    // A refused connection completes quickly but faulted; it fails this test and
                    // the loop moves on to ::1 instead of reporting success.
                    if (winner == connectTask && !connectTask.IsFaulted)
                        return Ok(new { available = true });
                }
                catch (Exception ex) { _log.LogDebug(ex, "MQTT bridge check: address {Address}:{Port} failed", address, port); }
            }
            // Reached only when neither loopback address accepted a connection in time, and
            // reported as a normal 200 response with available false.
            return Ok(new { available = false });
        }
        // ────────────────────────────────────────────────────────────────────────
        // GET api/discovery/firmware-adapters
        //
        // Returns all registered firmware adapters with their abstract semantic
        // command catalogues. The connector settings UI uses this to populate
        // the firmware selector and to show the semantic commands each firmware
        // supports.
        // ────────────────────────────────────────────────────────────────────────
        /// <summary>List all registered firmware adapters and their semantic command catalogues.</summary>
        [HttpGet("firmware-adapters")]
        public IActionResult GetFirmwareAdapters()
        {
            // Passes the adapter's semantic command IDs and supported protocols through unchanged,
            // so the UI sees exactly what each adapter declares.
            var adapters = _firmwareAdapters.AllAdapters.Select(a => new
            {
                adapterId          = a.AdapterId,
                displayName        = a.DisplayName,
                description        = a.Description,
                icon               = a.Icon,
                supportedProtocols = a.SupportedProtocols,
                supportedCommands  = a.SupportedCommands, // IReadOnlyList<string> of SemanticCommand IDs
            });
            return Ok(adapters);
        }
        // ────────────────────────────────────────────────────────────────────────
        // GET api/discovery/profiles
        //
        // Returns all compiled device profiles (public read — needed by discovery UI).
        // ────────────────────────────────────────────────────────────────────────
        /// <summary>List all compiled device profiles (public read endpoint).</summary>
        [HttpGet("profiles")]
        public IActionResult GetProfiles()
        {
            // Capabilities are passed through as the profile holds them; this endpoint applies no
            // filtering.
            var profiles = _profileCatalog.AllProfiles.Select(p => new
            {
                profileId   = p.ProfileId,
                displayName = p.DisplayName,
                description = p.Description,
                icon        = p.Icon,
                capabilities = p.Capabilities,
            });
            return Ok(profiles);
        }

        // ────────────────────────────────────────────────────────────────────────
        // POST api/discovery/start
        // ────────────────────────────────────────────────────────────────────────

        /// <summary>Start a network discovery scan for the selected protocols.</summary>
        [HttpPost("start")]
        public async Task<IActionResult> Start([FromBody] StartDiscoveryRequest req)
        {
            // An omitted or empty protocol list becomes the five defaults. Ports are clamped to
            // 1..65535 and the timeout to 5..600 seconds, so omitted integers bound as 0 become
            // HttpPort 1, MqttPort 1 and TimeoutSeconds 5, while 900 seconds becomes 600.
            // ExtraOptions is copied into a case-insensitive dictionary so keys match regardless
            // of case; two incoming keys that differ only by case make that copy throw.
            var options = new DiscoveryOptions
            {
                Protocols = req.Protocols?.Count > 0
                    ? req.Protocols
                    : new List<string> { "mqtt", "ssdp", "mdns", "coap", "matter" },

                HttpSubnet      = req.HttpSubnet,
                HttpPort        = Math.Clamp(req.HttpPort,       1, 65535),
                MqttBroker      = req.MqttBroker,
                MqttPort        = Math.Clamp(req.MqttPort,       1, 65535),
                TimeoutSeconds  = Math.Clamp(req.TimeoutSeconds, 5, 600),

                ExtraOptions = req.ExtraOptions != null
                    ? new Dictionary<string, string>(req.ExtraOptions, StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            };

            // The engine creates the session and returns it with its id and initial state, which
            // the response echoes back for later stop calls.
            var session = await _discovery.StartAsync(options);

            return Ok(new
            {
                sessionId = session.SessionId,
                state     = session.State.ToString(),
                startedAt = session.StartedAt
            });
        }

        // ────────────────────────────────────────────────────────────────────────
        // POST api/discovery/{id}/stop
        // ────────────────────────────────────────────────────────────────────────

        /// <summary>Cancel a running discovery scan.</summary>
        [HttpPost("{id}/stop")]
        public async Task<IActionResult> Stop(string id)
        {
            // The stop outcome is left to the engine; this action does not check whether the id
            // exists.
            await _discovery.StopAsync(id);
            // Always answers "Stopping" rather than a state read back from the session.
            return Ok(new { sessionId = id, state = "Stopping" });
        }
        // ────────────────────────────────────────────────────────────────────────
        // Helpers
        // ────────────────────────────────────────────────────────────────────────
        /// <summary>
        /// Returns an existing device instance if one is already registered for the same
        /// physical device address. This prevents duplicate instances when re-discovering
        /// a device that was previously added.
        /// </summary>
        private DeviceInstance? FindExistingDevice(
            string connectorId,
            string address,
            Dictionary<string, object> configuration)
        {
            // Determine the physical address from the incoming request or config
            var targetAddress = (address ?? string.Empty).Trim();
            // When the address argument is blank, the "address" configuration value is used
            // instead, trimmed like the argument.
            if (string.IsNullOrEmpty(targetAddress) &&
                configuration.TryGetValue("address", out var cfgAddr) &&
                cfgAddr != null)
            {
                targetAddress = cfgAddr.ToString()?.Trim() ?? string.Empty;
            }
            // Without any address nothing can be matched, so no existing device is returned.
            if (string.IsNullOrEmpty(targetAddress)) return null;
            // A linear scan over every registered instance; the first match wins, so with
            // duplicates already present the earliest one returned by GetAll is chosen.
            var existing = _deviceRegistry.GetAll();
            foreach (var d in existing)
            {
                // The sentinel Unbound instance is never offered as a match.
                if (d.DeviceInstanceId == DeviceInstance.Unbound.DeviceInstanceId) continue;
                // Connector ids compare case-insensitively, so a device registered under another
                // connector with the same address is not a duplicate.
                if (!string.Equals(d.ConnectorId, connectorId, StringComparison.OrdinalIgnoreCase)) continue;
                // Check the physical address stored in configuration
                // (covers all connector types: modbus address, zwave nodeId, matter address, etc.)
                var existingAddress =
                    ReadConfigString(d.Configuration, "address") ??
                    ReadConfigString(d.Configuration, "heartbeat:canbus:canId") ??
                    ReadConfigString(d.Configuration, "heartbeat:zigbee:friendlyName") ??
                    ReadConfigString(d.Configuration, "heartbeat:zwave:nodeId");
                if (!string.IsNullOrEmpty(existingAddress) &&
                    string.Equals(existingAddress.Trim(), targetAddress, StringComparison.OrdinalIgnoreCase))
                {
                    return d;
                }
            }
            return null;
        }
        /// <summary>
        /// Returns null for a null dictionary, a missing key, a null value or a value whose text is
        /// whitespace; other text is returned untrimmed and callers trim it.
        /// </summary>
        private static string? ReadConfigString(Dictionary<string, object> cfg, string key)
        {
            if (cfg == null || !cfg.TryGetValue(key, out var v) || v == null) return null;
            var s = v.ToString();
            return string.IsNullOrWhiteSpace(s) ? null : s;
        }
        /// <summary>
        /// Reports only the number of devices found, not the device list itself.
        /// </summary>
        private static object MapSession(DiscoverySession s) => new
        {
            sessionId  = s.SessionId,
            startedAt  = s.StartedAt,
            stoppedAt  = s.StoppedAt,
            state      = s.State.ToString(),
            protocols  = s.Protocols,
            error      = s.Error,
            deviceCount = s.Devices.Count
        };
        /// <summary>
        /// Flattens a discovered device with its suggested connector, profile and firmware adapter
        /// ids so the UI can propose them when a device is accepted.
        /// </summary>
        private static object MapDevice(DiscoveredDevice d) => new
        {
            discoveryKey     = d.DiscoveryKey,
            protocol         = d.Protocol,
            address          = d.Address,
            friendlyName     = d.FriendlyName,
            signalStrengthDbm = d.SignalStrengthDbm,
            metadata         = d.Metadata,
            discoveredAt     = d.DiscoveredAt,
            suggestedConnectorId   = d.SuggestedConnectorId,
            profileId              = d.ProfileId,
            suggestedFirmwareAdapterId = d.SuggestedFirmwareAdapterId
        };
        // ── Configuration builder for auto-added devices ──────────────────────
        private static Dictionary<string, object> BuildConfiguration(
            DiscoveredDevice found,
            AcceptDeviceRequest req,
            Microsoft.Extensions.Configuration.IConfiguration configuration,
            Microsoft.Extensions.Logging.ILogger? log = null)
        {
            // Resolve the LAN IP of the machine running this server.
            // The device must reach the broker at this IP — 127.0.0.1 would make it
            // connect to itself.
            var controlPlaneUrl = configuration["Runtime:ControlPlaneUrl"];
            // Every branch below that points a device at the server uses this one resolved
            // address.
            string hostIp;
            if (!string.IsNullOrWhiteSpace(controlPlaneUrl) &&
                Uri.TryCreate(controlPlaneUrl, UriKind.Absolute, out var controlPlaneUri))
            {
                hostIp = controlPlaneUri.Host;
            }
            else
            {
                hostIp = GetLanIpAddress(log);
            }

            // Probe metadata is copied first, so the fixed keys written after it overwrite any
            // metadata entry with the same name; a metadata "address" is replaced by
            // found.Address.
            var cfg = new Dictionary<string, object>();
            foreach (var kv in found.Metadata)
                cfg[kv.Key] = kv.Value;
            cfg["address"] = found.Address;
            cfg["protocol"] = found.Protocol;
            cfg["host"]     = hostIp; // overridable by user via ExtraConfig
            // The protocol is lowercased before matching. An unlisted protocol keeps only the
            // metadata plus address, protocol and host.
            switch (found.Protocol.ToLowerInvariant())
            {
                case "zwave":
                    cfg["heartbeat:type"] = "zwave";
                    cfg["heartbeat:mqtt:host"] = hostIp;
                    cfg["heartbeat:mqtt:port"] = 1883;
                    // Uses the probe's nodeId when present and otherwise the discovered address;
                    // FindExistingDevice reads this key back when checking for duplicates.
                    cfg["heartbeat:zwave:nodeId"] = found.Metadata.TryGetValue("nodeId", out var nid) ? nid : found.Address;
                    cfg["heartbeat:intervalSeconds"] = 70;
                    {
                        int zwApiPort = configuration.GetValue<int>("ZWave:ApiPort", 8091);
                        cfg["zwaveApiUrl"] = $"http://{hostIp}:{zwApiPort}";
                    }
                    break;
                case "zigbee":
                    cfg["heartbeat:type"] = "zigbee";
                    cfg["heartbeat:mqtt:host"] = hostIp;
                    cfg["heartbeat:mqtt:port"] = 1883;
                    // The IEEE address from metadata becomes the heartbeat friendly name, which
                    // FindExistingDevice also consults.
                    cfg["heartbeat:zigbee:friendlyName"] = found.Metadata.TryGetValue("ieeeAddress", out var ieee) ? ieee : found.Address;
                    cfg["heartbeat:intervalSeconds"] = 70;
                    break;
                case "canbus":
                    // Without an interfaceName in the metadata the connector is pointed at vcan0.
                    if (found.Metadata.TryGetValue("interfaceName", out var iface))
                        cfg["interface"] = iface;
                    else
                        cfg["interface"] = "vcan0";
                    if (found.Metadata.TryGetValue("canIdHex", out var canIdHex))
                        cfg["canId"] = canIdHex;
                    // The firmware reads canId from the "id" + "idFilters" config keys as a JSON array.
                    if (found.Metadata.TryGetValue("canId", out var canIdDec))
                    {
                        cfg["id"]       = canIdDec;
                        // The decimal id is inserted as-is into the JSON text, so canId "291"
                        // gives [{"id":291,"mask":2047}]; 2047 is 0x7FF, all eleven bits of a
                        // standard CAN identifier.
                        cfg["idFilters"] = "[{\"id\":" + canIdDec + ",\"mask\":2047}]";
                    }
                    // CAN bus is a Linux-only SocketCAN interface. On any other OS
                    // simulation is enabled by default so localhost dev and CI work
                    // without the kernel module and vcan0 creation commands.
                    // Override with CanBus:ForceSimulation=true in appsettings to test
                    // simulation logic on Linux without a real SocketCAN device.
                    cfg["forceSimulation"] = configuration.GetValue<bool>("CanBus:ForceSimulation", !OperatingSystem.IsLinux());
                    cfg["heartbeat:type"] = "canbus";
                    // Mirrors whichever interface was chosen above, so the heartbeat watches the
                    // same bus as the connector.
                    cfg["heartbeat:canbus:interface"] = cfg["interface"]?.ToString() ?? "vcan0";
                    // The discovered address, not the metadata canId, is what FindExistingDevice
                    // later compares against.
                    cfg["heartbeat:canbus:canId"] = found.Address;
                    cfg["heartbeat:intervalSeconds"] = 30;
                    // "traffic" mode: only watch for inbound CAN frames, without sending
                    // outbound heartbeat frames.
                    cfg["heartbeat:canbus:checkMode"] = "traffic";
                    break;
                case "modbus":
                    // Overwrites the server host set above, because a Modbus connector talks
                    // directly to the device.
                    cfg["host"] = found.Address;
                    if (found.Metadata.TryGetValue("port", out var mport)) cfg["port"] = mport;
                    else cfg["port"] = "502";
                    if (found.Metadata.TryGetValue("unitId", out var unitId)) cfg["unitId"] = unitId;
                    else cfg["unitId"] = "1";
                    cfg["heartbeat:type"] = "modbus";
                    cfg["heartbeat:modbus:host"] = found.Address;
                    // Copies the port and unit id just resolved, so the heartbeat always targets
                    // the same endpoint as the connector.
                    cfg["heartbeat:modbus:port"] = cfg["port"]?.ToString() ?? "502";
                    cfg["heartbeat:modbus:unitId"] = cfg["unitId"]?.ToString() ?? "1";
                    cfg["heartbeat:intervalSeconds"] = 60;
                    break;
                case "matter":
                    cfg["address"] = found.Address;
                    if (found.Metadata.TryGetValue("port", out var mtport)) cfg["port"] = mtport;
                    else cfg["port"] = "5540";
                    if (found.Metadata.TryGetValue("serviceType", out var svcType)) cfg["serviceType"] = svcType;
                    if (found.Metadata.TryGetValue("hostName", out var hostVal)) cfg["hostName"] = hostVal;
                    if (found.Metadata.TryGetValue("instanceName", out var instName)) cfg["instanceName"] = instName;
                    cfg["heartbeat:type"] = "matter";
                    cfg["heartbeat:matter:address"] = found.Address;
                    cfg["heartbeat:matter:port"] = cfg["port"]?.ToString() ?? "5540";
                    if (found.Metadata.TryGetValue("instanceName", out var iname))
                        cfg["heartbeat:matter:instanceName"] = iname;
                    if (found.Metadata.TryGetValue("serviceType", out var stype))
                        cfg["heartbeat:matter:serviceType"] = stype;
                    // Thread discovery is enabled only when the probe reports the
                    // device as Thread-capable.
                    if (found.Metadata.TryGetValue("isThreadCapable", out var threadFlag)
                        && bool.TryParse(threadFlag, out var capable) && capable)
                        cfg["heartbeat:matter:enableThreadDiscovery"] = true;
                    // Matter gets the longest heartbeat interval in this method, 150 seconds
                    // against 30 to 70 for the others.
                    cfg["heartbeat:intervalSeconds"] = 150;
                    break;
                case "mqtt":
                    // Falls back to this server's IP when the probe did not report a broker, and
                    // to the device address when no topic prefix was reported.
                    var broker = found.Metadata.TryGetValue("broker", out var b) ? b : hostIp;
                    var topicPrefix = found.Metadata.TryGetValue("topicPrefix", out var tp) ? tp : found.Address;
                    cfg["heartbeat:type"] = "mqtt";
                    cfg["heartbeat:mqtt:host"] = broker;
                    cfg["heartbeat:mqtt:port"] = 1883;
                    // A prefix of "home/plug1" gives the heartbeat topic "home/plug1/state"; the
                    // port is fixed at 1883 whatever the metadata says.
                    cfg["heartbeat:mqtt:topic"] = topicPrefix + "/state";
                    cfg["heartbeat:intervalSeconds"] = 60;
                    break;
                case "http":
                case "ssdp":
                case "mdns":
                case "coap":
                    if (found.Address?.Length > 0 &&
                        !found.Address.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                        cfg["healthEndpoint"] = $"http://{found.Address}/";
                    break;
            }
            // Merge any extra config the user provided in the accept step
            if (req.ExtraConfig != null)
                foreach (var kv in req.ExtraConfig)
                    cfg[kv.Key] = kv.Value;
            // ExtraConfig entries replace any computed key of the same name, including host and
            // heartbeat settings, and arrive as strings even where this method stored an integer.
            return cfg;
        }
        /// <summary>
        /// Returns the best-effort routable IPv4 address of this machine, preferring
        /// physical Ethernet/Wi-Fi adapters over virtual NICs (VMware, Hyper-V, WSL, Docker).
        ///
        /// Priority order:
        ///   1. Physical Ethernet adapter that is Up
        ///   2. Wi-Fi adapter that is Up
        ///   3. Virtual Ethernet adapter
        ///   4. Any other non-virtual, non-loopback interface
        ///   5. Any other virtual interface
        ///   Fallback: 127.0.0.1 (device cannot reach broker — user should override manually)
        /// </summary>
        private static string GetLanIpAddress(Microsoft.Extensions.Logging.ILogger? log = null)
        {
            try
            {
                // Each IPv4 address is paired with its interface's score, so a NIC with several
                // addresses adds several candidates.
                var candidates = new List<(int Score, string Ip)>();
                foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Interfaces that are down and loopback interfaces are skipped, so every
                    // candidate comes from an active non-loopback interface.
                    if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                    if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                    var desc  = nic.Description.ToLowerInvariant();
                    var name  = nic.Name.ToLowerInvariant();
                    // Virtual status is a substring match on the lowercased description, plus
                    // "vethernet" in the name.
                    bool isVirtual =
                        desc.Contains("virtual") || desc.Contains("hyper-v") ||
                        desc.Contains("docker")  || desc.Contains("wsl")     ||
                        desc.Contains("vpn")     || desc.Contains("tap")     ||
                        desc.Contains("tun")     || name.Contains("vethernet");
                    // Wi-Fi scores 2 even when flagged virtual, and a virtual Ethernet adapter
                    // scores 3 ahead of every non-Ethernet interface.
                    int score = nic.NetworkInterfaceType switch
                    {
                        System.Net.NetworkInformation.NetworkInterfaceType.Ethernet      when !isVirtual => 1,
                        System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211                 => 2,
                        System.Net.NetworkInformation.NetworkInterfaceType.Ethernet                       => 3,
                        _ when !isVirtual => 4,
                        _                 => 5
                    };
                    // Only IPv4 unicast addresses are collected; IPv6 addresses never become
                    // candidates.
                    foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                        if (addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            candidates.Add((score, addr.Address.ToString()));
                }
                // OrderBy is a stable sort, so ties keep enumeration order. With a Hyper-V
                // Ethernet adapter scoring 3 and Wi-Fi scoring 2, the Wi-Fi address is returned.
                if (candidates.Count > 0)
                    return candidates.OrderBy(c => c.Score).First().Ip;
            }
            catch (Exception ex) { log?.LogDebug(ex, "[Discovery] Local IP detection failed; falling back to 127.0.0.1"); }
            // Returned when no interface produced an IPv4 address or when enumeration threw.
            return "127.0.0.1";
        }
        /// <summary>
        /// Read-only alias over the injected registry field; FindExistingDevice reads the registry
        /// through it.
        /// </summary>
        private Dalsavik.Core.Engine.IDeviceInstanceRegistry _deviceRegistry => _devices;
    }
    // ── Request shapes ──────────────────────────────────────────────────────
    public sealed class StartDiscoveryRequest
    {
        /// <summary>
        /// A null or empty list makes Start use its five default protocols.
        /// </summary>
        public List<string>? Protocols      { get; set; }
        public string?       HttpSubnet     { get; set; }
        /// <summary>
        /// Integer fields default to 0 when omitted and are clamped in Start, so they never reach
        /// the engine out of range.
        /// </summary>
        public int           HttpPort       { get; set; }
        public string?       MqttBroker     { get; set; }
        public int           MqttPort       { get; set; }
        public int           TimeoutSeconds { get; set; }
        /// <summary>
        /// Copied into a case-insensitive dictionary before it reaches the probes.
        /// </summary>
        public Dictionary<string, string>? ExtraOptions { get; set; }
    }
    /// <summary>
    /// Input to BuildConfiguration, whose ExtraConfig entries are applied last and override the
    /// generated values.
    /// </summary>
    public sealed class AcceptDeviceRequest
    {
        /// <summary>
        /// Defaults to empty rather than null, so an omitted key yields an empty string.
        /// </summary>
        public string DiscoveryKey { get; set; } = string.Empty;
        public string? DisplayName { get; set; }
        /// <summary>Optional extra config merged into DeviceInstance.Configuration on creation.</summary>
        public Dictionary<string, string>? ExtraConfig { get; set; }
        /// <summary>
        /// Optional firmware adapter identifier. When set, stored on the new DeviceInstance
        /// so heartbeat collection uses the named firmware adapter rather than auto-resolving
        /// one.
        /// </summary>
        public string? FirmwareAdapterId { get; set; }
    }
    /// <summary>
    /// Carries an adapter id, semantic command id, device address and metadata; every property is
    /// nullable, so whatever consumes it must handle absent values.
    /// </summary>
    public sealed class ResolveFirmwareCommandRequest
    {
        public string?                            AdapterId        { get; set; }
        public string?                            SemanticCommandId { get; set; }
        public string?                            DeviceAddress    { get; set; }
        public Dictionary<string, string>?        DeviceMetadata   { get; set; }
    }
}
