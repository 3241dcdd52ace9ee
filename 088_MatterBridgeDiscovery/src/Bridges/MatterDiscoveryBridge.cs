/*
 * Runs one Matter discovery pass over mDNS. It validates the request, opens a multicast client,
 * queries each distinct service type and sends A (type 1) and AAAA (type 28) queries for host
 * names still lacking an address. Replies are fed into a shared DnsParseState through a short
 * passive drain, then a receive loop that re-queries every two seconds until the request timeout.
 * A last three-second pass chases unresolved hosts. The parsed records are then merged into one
 * row per endpoint instance, enriched, and optionally enriched again with Thread data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MatterBridge.Core.Models;
using MatterBridge.Core.Models.Workflow;
using MatterBridge.Core.Validation;
using MatterBridge.Discovery.DnsSd;
using MatterBridge.Discovery.Mdns;
using MatterBridge.Discovery.Thread;

namespace MatterBridge.Discovery.Bridges;

/// <summary>
/// Performs Matter discovery using mDNS/DNS-SD and then enriches the results.
/// </summary>
public sealed class MatterDiscoveryBridge : IMatterDiscoveryBridge
{
    private readonly MatterDiscoveryOptions _options;
    private readonly DnsPacketParser _parser;
    private readonly DeviceDiscoveryEnricher _enricher;
    private readonly ThreadDiscoveryEnricher? _threadEnricher;

    public MatterDiscoveryBridge(
        MatterDiscoveryOptions? options = null,
        DnsPacketParser? parser = null)
    {
        // Options are normalized before use, and both enrichers are built from the normalized
        // copy; the Thread enricher exists only when EnableThreadDiscovery is set, so later code
        // null-checks it.
        _options = MatterDiscoveryOptionsValidator.Normalize(options);
        _parser = parser ?? new DnsPacketParser();
        _enricher = new DeviceDiscoveryEnricher(_options);
        _threadEnricher = _options.EnableThreadDiscovery
            ? new ThreadDiscoveryEnricher(
                _options.ThreadOperationalDatasetParser,
                _options.ThreadBorderRouterGateway)
            : null;
    }

    public async Task<List<MatterDeviceDiscovered>> DiscoverDevicesAsync(
        MatterDiscoveryRequest request,
        CancellationToken cancellationToken)
    {
        MatterWorkflowRequestValidator.Validate(request);
        cancellationToken.ThrowIfCancellationRequested();

        // The linked source lets either the caller's token or request.Timeout end the query/listen
        // phase; later steps fall back to the caller's token because this one has expired by then.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        linkedCts.CancelAfter(request.Timeout);

        using var client = MdnsMulticastClient.Create(
            request.MdnsPort,
            request.MdnsMulticastAddress,
            request.MulticastJoinAddresses);

        // A non-empty request list replaces the configured defaults entirely rather than adding to
        // them.
        var serviceQueries = request.ServiceQueries is { Count: > 0 }
            ? request.ServiceQueries
            : _options.ServiceQueries;

        // Blank entries are dropped and duplicates differing only in case collapse, so
        // "_matter._tcp.local" and "_MATTER._tcp.local" yield one query. Keys equal values; the
        // parser uses the keys for case-insensitive suffix matching.
        var serviceTypes = serviceQueries
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(s => s, s => s, StringComparer.OrdinalIgnoreCase);

        var state = new DnsParseState();
        // Re-run on every two-second tick, so host lookups are retried for hosts first seen in
        // replies that arrived after the previous round.
        async Task SendQueriesAsync()
        {
            foreach (var serviceType in serviceTypes.Keys)
            {
                await client.SendQueryAsync(
                    MdnsQueryBuilder.BuildQuery(serviceType),
                    linkedCts.Token).ConfigureAwait(false);
            }

            foreach (var host in CollectUnresolvedHosts(state))
            {
                await client.SendQueryAsync(
                    MdnsQueryBuilder.BuildHostQuery(host, 1),
                    linkedCts.Token).ConfigureAwait(false);
                await client.SendQueryAsync(
                    MdnsQueryBuilder.BuildHostQuery(host, 28),
                    linkedCts.Token).ConfigureAwait(false);
            }
        }

        await SendQueriesAsync().ConfigureAwait(false);

        // Drain any pending multicast answers briefly before the query/listen loop
        // so quick responses are captured without waiting for the next two-second tick.
        await ListenPassivelyAsync(client, state, serviceTypes, TimeSpan.FromMilliseconds(750), linkedCts.Token)
            .ConfigureAwait(false);

        // One receive stays outstanding across iterations, so a datagram arriving while the delay
        // wins is not lost; the next receive is started before the finished one is awaited.
        var receiveTask = client.ReceiveAsync(linkedCts.Token);
        while (!linkedCts.Token.IsCancellationRequested)
        {
            try
            {
                var delayTask = Task.Delay(TimeSpan.FromSeconds(2), linkedCts.Token);

                var winner = await Task.WhenAny(receiveTask, delayTask).ConfigureAwait(false);
                // When the timeout fires, the cancelled delay can win WhenAny, so the token is
                // checked before re-querying to avoid sending after the deadline.
                if (winner == delayTask)
                {
                    if (linkedCts.Token.IsCancellationRequested)
                    {
                        break;
                    }

                    await SendQueriesAsync().ConfigureAwait(false);
                    continue;
                }

                var completedReceive = receiveTask;
                receiveTask = client.ReceiveAsync(linkedCts.Token);
                // A cancelled receive throws here and ends the loop through the
                // OperationCanceledException handler.
                var receiveResult = await completedReceive.ConfigureAwait(false);
                if (receiveResult.Buffer.Length == 0)
                {
                    continue;
                }

                _parser.Parse(receiveResult.Buffer, state, serviceTypes);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (SocketException)
            {
                // Intermittent receive issue; continue until timeout to collect any remaining packets.
            }
        }

        // Uses the caller's token, not linkedCts, so the final resolve pass can still run after
        // the discovery timeout has elapsed.
        await TryResolvePendingHostsAsync(
            client,
            state,
            serviceTypes,
            cancellationToken).ConfigureAwait(false);

        var deduped = MergeDiscoveredDevices(state);
        // Enrichment runs on the merged, deduplicated list and observes only the caller's token,
        // not request.Timeout.
        var enriched = await _enricher.EnrichAsync(deduped, cancellationToken).ConfigureAwait(false);

        if (_threadEnricher is not null)
        {
            enriched = await _threadEnricher.EnrichAllAsync(enriched, cancellationToken).ConfigureAwait(false);
        }

        // A null result from enrichment becomes an empty list, so callers always receive a list.
        return enriched ?? [];
    }

    /// <summary>
    /// Collects hosts from two sources: instances with a host name but no Address, and SRV-derived
    /// hosts in HostPorts with no A/AAAA answer. The case-insensitive set means an instance host
    /// "abc.local" that also appears in HostPorts is queried once.
    /// </summary>
    private static IEnumerable<string> CollectUnresolvedHosts(DnsParseState state)
    {
        var unresolved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var device in state.Instances.Values)
        {
            if (!string.IsNullOrWhiteSpace(device.HostName) && device.Address is null)
            {
                unresolved.Add(device.HostName!);
            }
        }

        foreach (var hostName in state.HostPorts.Keys)
        {
            if (!state.HostAddresses.ContainsKey(hostName))
            {
                unresolved.Add(hostName);
            }
        }

        return unresolved;
    }

    /// <summary>
    /// A bounded follow-up that queries A and AAAA for each pending host, then listens for two
    /// seconds inside a three-second cap. Cancellation and socket errors are swallowed so whatever
    /// was parsed so far still reaches the merge step.
    /// </summary>
    private async Task TryResolvePendingHostsAsync(
        MdnsMulticastClient client,
        DnsParseState state,
        IReadOnlyDictionary<string, string> serviceTypes,
        CancellationToken cancellationToken)
    {
        var pendingHosts = CollectUnresolvedHosts(state).ToList();

        // Returns before sending or listening when every host already has an address.
        if (pendingHosts.Count == 0)
        {
            return;
        }

        using var resolveCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        resolveCts.CancelAfter(TimeSpan.FromSeconds(3));

        try
        {
            foreach (var host in pendingHosts)
            {
                await client.SendQueryAsync(
                    MdnsQueryBuilder.BuildHostQuery(host, 1),
                    resolveCts.Token).ConfigureAwait(false);
                await client.SendQueryAsync(
                    MdnsQueryBuilder.BuildHostQuery(host, 28),
                    resolveCts.Token).ConfigureAwait(false);
            }

            await ListenPassivelyAsync(client, state, serviceTypes, TimeSpan.FromSeconds(2), resolveCts.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (SocketException)
        {
        }
    }

    /// <summary>
    /// Receives and parses datagrams until the duration elapses or the outer token cancels. Unlike
    /// the main loop it sends nothing and holds no pending receive between calls.
    /// </summary>
    private async Task ListenPassivelyAsync(
        MdnsMulticastClient client,
        DnsParseState state,
        IReadOnlyDictionary<string, string> serviceTypes,
        TimeSpan duration,
        CancellationToken cancellationToken)
    {
        using var listenCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        listenCts.CancelAfter(duration);

        while (!listenCts.Token.IsCancellationRequested)
        {
            try
            {
                var receiveResult = await client.ReceiveAsync(listenCts.Token).ConfigureAwait(false);
                if (receiveResult.Buffer.Length == 0)
                {
                    continue;
                }

                _parser.Parse(receiveResult.Buffer, state, serviceTypes);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (SocketException)
            {
                // Continue passive receive until timeout or cancellation.
            }
        }
    }

    /// <summary>
    /// Combines the per-host maps with per-instance records, then keeps only endpoint instances
    /// with one row per distinct instance, host, address and port.
    /// </summary>
    private static List<MatterDeviceDiscovered> MergeDiscoveredDevices(DnsParseState state)
    {
        // ToArray takes a snapshot, so entries in state.Instances can be replaced while looping.
        // Instances without a host name keep whatever the parser stored.
        foreach (var (instanceName, device) in state.Instances.ToArray())
        {
            if (string.IsNullOrWhiteSpace(device.HostName))
            {
                continue;
            }

            state.HostAddresses.TryGetValue(device.HostName!, out var address);
            state.HostPorts.TryGetValue(device.HostName!, out var port);
            state.HostTxt.TryGetValue(device.HostName!, out var txtRecords);
            // TXT records are stored under their owner name, usually the instance name, so the
            // instance name is tried when no entry exists for the host name.
            txtRecords ??= state.HostTxt.GetValueOrDefault(instanceName);

            state.Instances[instanceName] = device with
            {
                Address = address ?? device.Address,
                Port = port > 0 ? port : device.Port,
                TxtRecords = txtRecords ?? device.TxtRecords
            };
        }

        // Second pass by address: any instance whose host matches case-insensitively and still has
        // no Address takes it, plus the host's port when positive.
        foreach (var (hostName, address) in state.HostAddresses)
        {
            foreach (var (instanceName, device) in state.Instances.ToArray())
            {
                if (!string.Equals(device.HostName, hostName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (device.Address is not null)
                {
                    continue;
                }

                state.HostPorts.TryGetValue(hostName, out var port);
                state.Instances[instanceName] = device with
                {
                    Address = address,
                    Port = port > 0 ? port : device.Port
                };
            }
        }

        // Only Matter endpoint instances represent concrete nodes.
        // Browsing and sub-type PTR answers (_matter._tcp/_matterc._udp/_matterd._udp sub-types) identify the same
        // physical device and must not appear as duplicate rows.
        return state.Instances.Values
            .Where(d => MatterDnsSdFilters.IsMatterEndpointInstance(d.InstanceName))
            .GroupBy(d => $"{d.InstanceName}|{d.HostName}|{d.Address}|{d.Port}", StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();
    }
}
