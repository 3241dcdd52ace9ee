using System.Net;
using System.Net.Sockets;
using MatterBridge.Discovery.DnsSd;
using MatterBridge.Discovery.Mdns;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Discovery;

namespace Dalsavik.Connector.Discovery;

/// <summary>
/// DNS-SD browse over mDNS (the multicast client, query builder and packet parser of
/// MatterBridge.Discovery): PTR queries for each service type in mdns.serviceTypes, answers
/// collected for mdns.listenSeconds.
/// </summary>
public sealed class MdnsDiscoveryProbe : IDiscoveryProbe, IDiscoveryProbeMetadata
{
    private const string DefaultServiceTypes = "_http._tcp.local,_ipp._tcp.local,_printer._tcp.local,_esphomelib._tcp.local,_hap._tcp.local,_googlecast._tcp.local,_workstation._tcp.local";
    private readonly ILogger<MdnsDiscoveryProbe> _log;

    public MdnsDiscoveryProbe(ILogger<MdnsDiscoveryProbe> log) => _log = log;

    public string Protocol => "mdns";
    public string DisplayName => "mDNS / DNS-SD";
    public string Icon => "📡";
    public string BadgeColor => "bg-sky-100 text-sky-700";

    public IReadOnlyList<DiscoveryOptionDescriptor> SupportedOptions => new[]
    {
        new DiscoveryOptionDescriptor { Key = "mdns.serviceTypes", Label = "Service types (comma-separated)", Type = "text", Default = DefaultServiceTypes },
        new DiscoveryOptionDescriptor { Key = "mdns.listenSeconds", Label = "Listen duration (seconds)", Type = "number", Default = "3" },
        new DiscoveryOptionDescriptor { Key = "mdns.port", Label = "mDNS port", Type = "number", Default = "5353" },
    };

    public async Task ProbeAsync(DiscoveryOptions options, Action<DiscoveredDevice> onFound, CancellationToken ct)
    {
        var extras = options.ExtraOptions;
        // Types are trimmed, empty entries are dropped, ".local" is appended when absent, and
        // duplicates are removed case-insensitively. "_hap._tcp, _HAP._tcp.local" gives the single
        // key "_hap._tcp.local".
        var types = (extras.GetValueOrDefault("mdns.serviceTypes") ?? DefaultServiceTypes)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(t => t.EndsWith(".local", StringComparison.OrdinalIgnoreCase) ? t : t + ".local")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(t => t, t => t, StringComparer.OrdinalIgnoreCase);
        // Unparseable values fall back to 3 seconds and port 5353.
        int seconds = int.TryParse(extras.GetValueOrDefault("mdns.listenSeconds"), out var s) ? s : 3;
        int port = int.TryParse(extras.GetValueOrDefault("mdns.port"), out var p) ? p : 5353;

        var state = new DnsParseState();
        var parser = new DnsPacketParser();
        // No local addresses are passed, so the group is joined on the default interface only.
        using (var client = MdnsMulticastClient.Create(port, IPAddress.Parse("224.0.0.251"), null))
        {
            // The socket is already bound, so answers to early queries are buffered while the
            // later queries go out.
            foreach (var type in types.Keys)
                await client.SendQueryAsync(MdnsQueryBuilder.BuildQuery(type), ct).ConfigureAwait(false);

            using var listen = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Listening lasts from 1 second up to the overall timeout, which is treated as at
            // least 1. listenSeconds 10 with TimeoutSeconds 5 listens for 5 seconds, and
            // listenSeconds 0 listens for 1.
            listen.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(seconds, 1, Math.Max(options.TimeoutSeconds, 1))));
            // A socket error on one receive is ignored, and receiving resumes until the deadline.
            while (!listen.IsCancellationRequested)
            {
                try
                {
                    var r = await client.ReceiveAsync(listen.Token).ConfigureAwait(false);
                    parser.Parse(r.Buffer, state, types);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // Only the listen deadline ends the loop quietly; a cancellation from the
                    // caller propagates.
                    break;
                }
                catch (SocketException)
                {
                }
            }
        }

        // Counts only the devices passed to onFound.
        int count = 0;
        // Results are built after the socket is closed. Instances without a host name are skipped.
        foreach (var device in state.Instances.Values.Where(d => !string.IsNullOrEmpty(d.HostName)))
        {
            ct.ThrowIfCancellationRequested();
            // The address and port fall back to the per-host maps. An instance with no address is
            // dropped, while a port that is still missing becomes 0.
            var address = device.Address ?? state.HostAddresses.GetValueOrDefault(device.HostName);
            var devicePort = device.Port > 0 ? device.Port : state.HostPorts.GetValueOrDefault(device.HostName);
            if (address is null)
                continue;

            // TXT entries are copied first, so the fixed keys overwrite any TXT key with the same
            // name.
            var metadata = new Dictionary<string, string>(state.HostTxt.GetValueOrDefault(device.InstanceName) ?? new Dictionary<string, string>())
            {
                ["serviceType"] = device.ServiceType,
                ["instanceName"] = device.InstanceName,
                ["hostName"] = device.HostName,
                ["ip"] = address.ToString(),
                ["port"] = devicePort.ToString(),
            };
            count++;
            // The key depends only on the instance name, so the same service yields the same key
            // on every run.
            onFound(new DiscoveredDevice
            {
                DiscoveryKey = $"mdns:{device.InstanceName}",
                Protocol = "mdns",
                Address = $"{address}:{devicePort}",
                FriendlyName = device.InstanceName,
                SuggestedConnectorId = "http",
                Metadata = metadata,
            });
        }

        _log.LogInformation("[MdnsProbe] Found {Count} service instance(s).", count);
    }
}
