/*
 * Discovers Matter devices over mDNS and reports each distinct reachable endpoint through a
 * caller-supplied callback. ProbeAsync turns string options into a discovery request and runs the
 * MatterBridge discovery, retrying once with a shorter timeout when the first pass yields nothing
 * connectable. Before each pass it asks a local simulator over HTTP to reopen commissioning,
 * ignoring any failure. Results pass through ReportMdnsDevices, which filters and de-duplicates by
 * address and port. BuildDiscoveredDevice and ResolveFriendlyName then turn each endpoint into a
 * DiscoveredDevice with metadata.
 */
using System.Net;
using System.Net.Http;
using System.Reflection;
using MatterBridge.Core.Models;
using MatterBridge.Core.Models.Workflow;
using MatterBridge.Discovery.Bridges;
using MatterBridge.Discovery.Srp;
using MatterBridge.Discovery.Thread;
using MatterBridge.Integration;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Discovery;

namespace Dalsavik.Connector.Discovery;

public sealed class MatterDiscoveryProbe : IDiscoveryProbe, IDiscoveryProbeMetadata
{
    private readonly ILogger<MatterDiscoveryProbe> _log;

    public MatterDiscoveryProbe(ILogger<MatterDiscoveryProbe> log) => _log = log;

    public string Protocol => "matter";
    public string DisplayName => "Matter";
    public string Icon => "🧩";
    public string BadgeColor => "bg-blue-100 text-blue-700";

    /// <summary>
    /// Each key here is read by ProbeAsync, and the Defaults match its fallbacks. The service-query
    /// placeholder is only a hint: when the option is left empty, only _matterc._udp.local is
    /// queried.
    /// </summary>
    public IReadOnlyList<DiscoveryOptionDescriptor> SupportedOptions =>
    [
        new() { Key = "matter.mdnsMulticastAddress", Label = "mDNS multicast address", Type = "text", Default = "224.0.0.251", Required = true },
        new() { Key = "matter.mdnsPort", Label = "mDNS port", Type = "number", Default = "5353", Required = true },
        new() { Key = "matter.serviceQueries", Label = "Service queries (comma-separated)", Type = "text", Placeholder = "_matterc._udp.local,_matter._tcp.local" },
        new() { Key = "matter.multicastJoinAddresses", Label = "Join addresses (comma-separated)", Type = "text", Placeholder = "224.0.0.251,ff02::fb" },
        new() { Key = "matter.enableThreadDiscovery", Label = "Enable Thread discovery", Type = "select", Default = "false" },
        new() { Key = "matter.otbrBaseUrl", Label = "OTBR REST base URL", Type = "text", Placeholder = "http://192.168.1.10:8081" }
    ];

    public async Task ProbeAsync(DiscoveryOptions options, Action<DiscoveredDevice> onFound, CancellationToken ct)
    {
        // The Thread flag is logged as the raw string, not the parsed value. The assembly
        // description shows which discovery library build is loaded.
        _log.LogInformation("[MatterProbe] Starting probe (timeout={Timeout}s, thread={Thread}, discoveryLib={Lib})",
            options.TimeoutSeconds,
            options.ExtraOptions.GetValueOrDefault("matter.enableThreadDiscovery") ?? "false",
            DescribeLoadedDiscoveryAssembly());

        // Any failure here, including cancellation of ct, is swallowed inside the helper, so the
        // probe always continues past this call.
        await TryRefreshLocalSimulatorCommissioningAsync(ct).ConfigureAwait(false);

        var mdnsAddress = options.ExtraOptions.GetValueOrDefault("matter.mdnsMulticastAddress")
                          ?? "224.0.0.251";
        // An unparseable address ends the probe quietly, with no devices reported and no exception
        // thrown.
        if (!IPAddress.TryParse(mdnsAddress, out var multicast))
        {
            _log.LogWarning("[MatterProbe] Invalid mdnsMulticastAddress '{Address}' — skipping Matter discovery.", mdnsAddress);
            return;
        }

        var port = ParseInt(options.ExtraOptions.GetValueOrDefault("matter.mdnsPort"), 5353);
        // Converts seconds to milliseconds with a 500 ms floor, so TimeoutSeconds 0 gives 500 and
        // 10 gives 10000.
        var timeoutMs = Math.Max(options.TimeoutSeconds * 1000, 500);
        // Only a string that bool.TryParse reads as true enables Thread; empty, missing or other
        // text means false.
        var enableThread = ParseBool(options.ExtraOptions.GetValueOrDefault("matter.enableThreadDiscovery"));

        var otbrBaseUrl = options.ExtraOptions.GetValueOrDefault("matter.otbrBaseUrl");
        OtBorderRouterRestOptions? otbrOptions = null;
        // A non-blank OTBR URL switches Thread discovery on even when the flag is false.
        if (!string.IsNullOrWhiteSpace(otbrBaseUrl))
        {
            otbrOptions = new OtBorderRouterRestOptions { BaseUrl = otbrBaseUrl };
            enableThread = true;
        }

        // The SRP resolver is created only when Thread discovery is on.
        var discoveryOptions = new MatterDiscoveryOptions
        {
            EnableThreadDiscovery = enableThread,
            SrpResolver = enableThread ? new ThreadSrpTxtResolver() : null,
            OtBorderRouterRest = otbrOptions
        };

        var serviceQueries = ParseCsv(options.ExtraOptions.GetValueOrDefault("matter.serviceQueries"));
        // Entries that are not valid IP addresses are silently dropped.
        var joinAddrs = ParseCsv(options.ExtraOptions.GetValueOrDefault("matter.multicastJoinAddresses"))
            .Select(x => (IPAddress?)(IPAddress.TryParse(x, out var a) ? a : null))
            .Where(x => x != null).Cast<IPAddress>().ToArray();

        // An empty query list falls back to the commissionable service alone. An empty join list
        // is passed as null rather than an empty array.
        var request = new MatterDiscoveryRequest
        {
            MdnsMulticastAddress = multicast,
            MdnsPort = port,
            Timeout = TimeSpan.FromMilliseconds(timeoutMs),
            ServiceQueries = serviceQueries.Count > 0
                ? serviceQueries
                : new[] { "_matterc._udp.local" },
            MulticastJoinAddresses = joinAddrs.Length > 0 ? joinAddrs : null
        };

        var components = new MatterBridgeComponents(discoveryOptions);

        IReadOnlyList<MatterDeviceDiscovered> found = Array.Empty<MatterDeviceDiscovered>();
        // Linking keeps caller cancellation effective, while CancelAfter adds a hard cap on top of
        // the request timeout.
        using var scanCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            // Enforce slightly longer than the request timeout.
            scanCts.CancelAfter(TimeSpan.FromMilliseconds(timeoutMs + 10000));
            // With a 10000 ms timeout, the first pass is cut off after 20 seconds at most.
            found = await components.Discovery.DiscoverDevicesAsync(request, scanCts.Token).ConfigureAwait(false);

            // Nothing connectable on the first pass: reopen the simulator's commissioning window and rescan once.
            if (!found.Any(d => d.IsConnectable()) && !scanCts.Token.IsCancellationRequested)
            {
                _log.LogInformation("[MatterProbe] No connectable endpoints on first pass — reopening simulator window and retrying.");
                // The refresh and the 2-second pause ignore caller cancellation. Only the retry
                // scan itself observes scanCts.
                await TryRefreshLocalSimulatorCommissioningAsync(CancellationToken.None).ConfigureAwait(false);
                await Task.Delay(TimeSpan.FromSeconds(2), CancellationToken.None).ConfigureAwait(false);

                // The retry timeout is half the first but at least 8000 ms, so 10000 gives 8000
                // and 30000 gives 15000.
                var retryRequest = request with
                {
                    Timeout = TimeSpan.FromMilliseconds(Math.Max(timeoutMs / 2, 8000))
                };
                // This resets the timer on the same source, counted from now: 8000 + 10000 gives
                // an 18-second cap for the retry.
                scanCts.CancelAfter(TimeSpan.FromMilliseconds(Math.Max(timeoutMs / 2, 8000) + 10000));
                found = await components.Discovery.DiscoverDevicesAsync(retryRequest, scanCts.Token).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, is only logged. found keeps its last value:
            // empty, or the first pass's results if the retry threw.
            _log.LogWarning(ex, "[MatterProbe] mDNS discovery failed.");
        }

        _log.LogInformation("[MatterProbe] mDNS returned {Count} endpoint(s).", found.Count);
        // The warning fires only when records exist but none of them is connectable.
        if (found.Count > 0 && found.All(d => !d.IsConnectable()))
        {
            _log.LogWarning(
                "[MatterProbe] Found {Count} mDNS record(s) but none have IP+port yet. " +
                "Ensure the device is in commissionable mode (simulator restarted recently) and mDNS port 5353 is reachable.",
                found.Count);
        }

        // The caller's token is passed here. Cancellation during reporting throws out of
        // ProbeAsync, because this code lies outside the try block.
        var reported = ReportMdnsDevices(found, onFound, ct);
        _log.LogInformation("[MatterProbe] Reported {Count} connectable Matter device(s) total.", reported);
    }

    /// <summary>
    /// Ask the local sim to re-enter commissioning before discovery (no-op if not running).
    /// </summary>
    private static async Task TryRefreshLocalSimulatorCommissioningAsync(CancellationToken ct)
    {
        // The catch-all treats refused connections, timeouts and cancellation alike as "no
        // simulator". The response status is never inspected.
        try
        {
            // The 2-second client timeout bounds each attempt, independent of the token.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            await client.PostAsync(
                    "http://127.0.0.1:3080/api/device/reopen-commissioning",
                    content: null,
                    cancellationToken: ct)
                .ConfigureAwait(false);
        }
        catch
        {
            // Simulator not installed or not running — normal for field devices.
        }
    }

    private int ReportMdnsDevices(
        IReadOnlyList<MatterDeviceDiscovered> found,
        Action<DiscoveredDevice> onFound,
        CancellationToken ct)
    {
        var reported = 0;
        // The key is "{Address}:{Port}", so the same endpoint advertised under two service types
        // is reported once, and the first in found wins.
        var seenEndpoints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var d in found.Where(x => x.IsConnectable()))
        {
            ct.ThrowIfCancellationRequested();
            var endpointKey = $"{d.Address}:{d.Port}";
            if (!seenEndpoints.Add(endpointKey))
            {
                _log.LogDebug("[MatterProbe] Skipping duplicate endpoint {Endpoint} ({Instance}).",
                    endpointKey, d.InstanceName);
                continue;
            }

            reported++;
            // The callback runs synchronously for each device, and any exception it throws
            // propagates out of the probe.
            onFound.Invoke(BuildDiscoveredDevice(d));
        }

        return reported;
    }

    private static DiscoveredDevice BuildDiscoveredDevice(MatterDeviceDiscovered d)
    {
        var ip = d.Address.ToString();
        // The transport is inferred from the service type text, so "_matterc._udp.local" gives
        // "udp" and "_matter._tcp.local" gives "tcp".
        var transport = d.ServiceType.Contains("._udp", StringComparison.OrdinalIgnoreCase) ? "udp"
            : d.ServiceType.Contains("._tcp", StringComparison.OrdinalIgnoreCase) ? "tcp"
            : "unknown";

        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["serviceType"] = d.ServiceType,
            ["instanceName"] = d.InstanceName,
            ["hostName"] = d.HostName,
            ["port"] = d.Port.ToString(),
            ["transport"] = transport,
            ["isThreadCapable"] = d.IsThreadCapable().ToString(),
            ["isThreadBorderRouter"] = d.IsThreadBorderRouter().ToString()
        };

        if (d.Address is not null)
            metadata["ipAddress"] = d.Address.ToString();

        // Copy TXT records and surface the DT/CM hints.
        if (d.TxtRecords is not null && d.TxtRecords.Count > 0)
        {
            // TXT keys get a "txt:" prefix, so they cannot overwrite the fixed keys above. In this
            // case-insensitive dictionary, keys differing only by case collide, and the later one
            // wins.
            foreach (var kv in d.TxtRecords)
                metadata["txt:" + kv.Key] = kv.Value;

            // The DT and CM values are also stored under named keys, so consumers need not know
            // the TXT key names.
            if (d.TxtRecords.TryGetValue("DT", out var deviceTypes))
                metadata["matterDeviceTypes"] = deviceTypes;

            if (d.TxtRecords.TryGetValue("CM", out var commissioningMode))
                metadata["matterCommissioningMode"] = commissioningMode;
        }

        // The discovery key combines instance name, IP and port, so one instance seen on two
        // addresses yields two keys.
        return new DiscoveredDevice
        {
            DiscoveryKey = $"matter:{d.InstanceName}:{ip}:{d.Port}",
            Protocol = "matter",
            Address = ip,
            FriendlyName = ResolveFriendlyName(d),
            SuggestedConnectorId = "matter",
            Metadata = metadata
        };
    }

    /// <summary>
    /// The name is chosen in order: the DN TXT value, then PH, then the instance name with its
    /// suffix stripped, then a generic label based on the service type.
    /// </summary>
    private static string ResolveFriendlyName(MatterDeviceDiscovered d)
    {
        if (d.TxtRecords is not null)
        {
            if (d.TxtRecords.TryGetValue("DN", out var dn) && !string.IsNullOrWhiteSpace(dn))
                return dn;
            if (d.TxtRecords.TryGetValue("PH", out var ph) && !string.IsNullOrWhiteSpace(ph))
                return ph;
        }

        var friendly = FriendlyInstanceName(d.InstanceName);
        // The stripped name is used only when it differs from the raw name. A blank instance name
        // becomes "Matter device" here and returns early, even for commissionable services.
        if (!string.IsNullOrWhiteSpace(friendly) && friendly != d.InstanceName)
            return friendly;

        if (d.ServiceType.Contains("._matterc._udp", StringComparison.OrdinalIgnoreCase))
            return "Matter device (commissionable)";

        return "Matter device";
    }

    private static string FriendlyInstanceName(string instanceName)
    {
        if (string.IsNullOrWhiteSpace(instanceName))
            return "Matter device";

        // Strip common Matter mDNS suffix noise so the UI shows the readable part.
        foreach (var suffix in new[]
                 {
                     "._matterc._udp.local",
                     "._matter._tcp.local",
                     "._matterd._udp.local",
                     ".local"
                 })
        {
            // Suffixes are tried in order and only the first match is removed, so
            // "X._matterc._udp.local" becomes "X" and "host.local" becomes "host".
            if (instanceName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                return instanceName[..^suffix.Length];
        }

        return instanceName;
    }

    /// <summary>
    /// A null, empty or non-numeric value yields the fallback.
    /// </summary>
    private static int ParseInt(string? raw, int fallback) =>
        int.TryParse(raw, out var v) ? v : fallback;

    private static bool ParseBool(string? raw) =>
        bool.TryParse(raw, out var v) && v;

    private static IReadOnlyList<string> ParseCsv(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return Array.Empty<string>();

        // Trimming runs before empty entries are removed, so "a, ,b" yields ["a","b"].
        return raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private static string DescribeLoadedDiscoveryAssembly()
    {
        // Location is empty for assemblies loaded from bytes or bundled into a single file. In
        // that case the description falls back to the version, then the full name.
        var asm = typeof(MatterDiscoveryBridge).Assembly;
        var location = asm.Location;
        if (string.IsNullOrWhiteSpace(location) || !File.Exists(location))
            return asm.GetName().Version?.ToString() ?? asm.FullName ?? "unknown";

        var info = new FileInfo(location);
        // Gives the file name and the UTC last-write time in round-trip format.
        return $"{info.Name} @ {info.LastWriteTimeUtc:O}";
    }
}
