/*
 * Lists CAN adapters and passively listens on them to build a table of observed CAN IDs.
 * DiscoverDevicesAsync first resolves the interface list through DiscoverInterfaces. It then
 * listens on each interface that is up, one after another, for the requested duration. Every
 * received frame is folded into one shared dictionary keyed by interface, frame format and ID.
 * Each entry is a MutableDevice accumulator, and these are finally turned into records sorted
 * newest first.
 */
using System.Collections.Concurrent;
using CanBusBridge.Core.Exceptions;
using CanBusBridge.Core.Logging;
using CanBusBridge.Core.Models;
using CanBusBridge.Core.Models.Workflow;
using CanBusBridge.Core.Validation;
using CanBusBridge.Protocol.Filters;
using CanBusBridge.Protocol.Frames;
using CanBusBridge.Transport.Abstractions;
using CanBusBridge.Transport.Interfaces;

namespace CanBusBridge.Discovery.Bridges;

/// <summary>Network explorer: enumerate adapters and passively listen for CAN IDs.</summary>
public sealed class CanDiscoveryBridge : ICanDiscoveryBridge
{
    private readonly ICanInterfaceEnumerator _interfaceEnumerator;
    private readonly ICanSocketAdapterFactory _socketFactory;
    private readonly CanBusTransportOptions _transportOptions;
    private readonly ICanBusLogger _logger;

    public CanDiscoveryBridge(
        ICanInterfaceEnumerator interfaceEnumerator,
        ICanSocketAdapterFactory socketFactory,
        CanBusTransportOptions transportOptions,
        ICanBusLogger? logger = null)
    {
        _interfaceEnumerator = interfaceEnumerator;
        _socketFactory = socketFactory;
        _transportOptions = transportOptions;
        // A missing logger becomes the null logger, so later Log calls need no null check.
        _logger = logger ?? NullCanBusLogger.Instance;
    }

    public IReadOnlyList<CanBusInterfaceInfo> DiscoverInterfaces(CanBusDiscoveryRequest request)
    {
        CanBusWorkflowRequestValidator.Validate(request);

        IReadOnlyList<CanBusInterfaceInfo> interfaces = _interfaceEnumerator.Enumerate(new CanInterfaceEnumerateOptions
        {
            IncludeVirtualInterfaces = request.IncludeVirtualInterfaces,
            IncludeDownInterfaces = request.IncludeDownInterfaces,
        });

        // A null or empty name list skips filtering and returns everything the enumerator found.
        if (request.InterfaceNames is { Count: > 0 })
        {
            // Matching is ordinal, so it is case-sensitive; duplicate requested names collapse
            // here.
            HashSet<string> filter = new(request.InterfaceNames, StringComparer.Ordinal);
            CanBusInterfaceInfo[] filtered = interfaces
                .Where(i => filter.Contains(i.Name))
                .ToArray();

            if (filtered.Length > 0)
            {
                return filtered;
            }

            // When no requested name matched, forced simulation or a non-Linux host yields one
            // simulated entry per requested name, in request order. Otherwise the exception
            // reports only the first requested name.
            if (_transportOptions.ForceSimulation || !OperatingSystem.IsLinux())
            {
                return request.InterfaceNames.Select(CanInterfaceEnumerator.SimulatedInterface).ToArray();
            }

            throw new CanBusInterfaceNotFoundException(request.InterfaceNames[0]);
        }

        return interfaces;
    }

    public async Task<IReadOnlyList<CanBusDeviceDiscovered>> DiscoverDevicesAsync(
        CanBusDiscoveryRequest request,
        CancellationToken cancellationToken)
    {
        CanBusWorkflowRequestValidator.Validate(request);

        IReadOnlyList<CanBusInterfaceInfo> interfaces = DiscoverInterfaces(request);
        ConcurrentDictionary<string, MutableDevice> devices = new();

        // Interfaces are listened to in turn, so total time is about the listen duration times the
        // number of up interfaces.
        foreach (CanBusInterfaceInfo iface in interfaces.Where(i => i.IsUp))
        {
            await PassiveListenAsync(iface.Name, request, devices, cancellationToken).ConfigureAwait(false);
        }

        // Sorting by LastSeen descending puts the most recently heard IDs first.
        return devices.Values
            .Select(d => d.ToRecord())
            .OrderByDescending(d => d.LastSeen)
            .ToArray();
    }

    private async Task PassiveListenAsync(
        string interfaceName,
        CanBusDiscoveryRequest request,
        ConcurrentDictionary<string, MutableDevice> devices,
        CancellationToken cancellationToken)
    {
        // A zero or negative duration never opens a socket, so no devices are recorded for this
        // interface.
        if (request.PassiveListenDuration <= TimeSpan.Zero)
        {
            return;
        }

        ICanSocketAdapter socket = _socketFactory.Create();
        try
        {
            await socket.OpenAsync(
                interfaceName,
                new CanSocketOpenOptions { Filters = CanFilterBuilder.Build(request.IdFilters, acceptExtendedIds: true) },
                cancellationToken).ConfigureAwait(false);

            // The deadline is fixed once, so time spent handling frames counts against the listen
            // window.
            DateTimeOffset deadline = DateTimeOffset.UtcNow + request.PassiveListenDuration;
            while (DateTimeOffset.UtcNow < deadline && !cancellationToken.IsCancellationRequested)
            {
                TimeSpan remaining = deadline - DateTimeOffset.UtcNow;
                if (remaining <= TimeSpan.Zero)
                {
                    break;
                }

                // Each wait is capped at 100 ms so cancellation and the deadline are rechecked
                // often. For example, with 40 ms left the wait is 40 ms rather than 100, so the
                // loop does not overrun the deadline.
                RawCanFrame? frame = await socket
                    .TryReceiveAsync(remaining < TimeSpan.FromMilliseconds(100) ? remaining : TimeSpan.FromMilliseconds(100), cancellationToken)
                    .ConfigureAwait(false);

                // A null result is a timeout with no frame; the loop re-evaluates the deadline.
                if (frame is null)
                {
                    continue;
                }

                // A standard and an extended frame with the same numeric ID stay separate. For
                // example, ID 0x123 on can0 gives "can0|std|0x123" or "can0|ext|0x123".
                string key = $"{interfaceName}|{(frame.IsExtended ? "ext" : "std")}|0x{frame.Id:X}";
                DateTimeOffset now = DateTimeOffset.UtcNow;
                devices.AddOrUpdate(
                    key,
                    _ => MutableDevice.Create(interfaceName, frame, now),
                    (_, existing) => existing.Update(frame, now));
            }
        }
        catch (Exception ex)
        {
            // Any exception is logged as a warning and swallowed, including a cancellation
            // exception if one is thrown here. Devices already recorded from this and earlier
            // interfaces are kept.
            _logger.Log(new CanBusLogEntry(
                DateTimeOffset.UtcNow,
                CanBusLogLevel.Warning,
                "can.discovery",
                $"Passive discovery failed on {interfaceName}: {ex.Message}"));
        }
        finally
        {
            if (socket is not null)
            {
                // The socket is disposed on every exit path, including after a failed open.
                await socket.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Per-ID accumulator mutated in place as frames arrive. FirstSeen is set only on creation,
    /// while the count, LastSeen and payload change with each frame.
    /// </summary>
    private sealed class MutableDevice
    {
        public required string InterfaceName { get; init; }
        public required uint CanId { get; init; }
        public required bool IsExtended { get; init; }
        public int MessageCount { get; private set; }
        public DateTimeOffset FirstSeen { get; private set; }
        public DateTimeOffset LastSeen { get; private set; }
        public string LastDataHex { get; private set; } = string.Empty;

        public static MutableDevice Create(string interfaceName, RawCanFrame frame, DateTimeOffset now) =>
            new()
            {
                InterfaceName = interfaceName,
                CanId = frame.Id,
                IsExtended = frame.IsExtended,
                MessageCount = 1,
                FirstSeen = now,
                LastSeen = now,
                LastDataHex = CanFrameFormatter.FormatDataHex(frame.Data),
            };

        /// <summary>
        /// Returns the same instance so AddOrUpdate stores it back unchanged in identity.
        /// LastDataHex keeps only the latest payload.
        /// </summary>
        public MutableDevice Update(RawCanFrame frame, DateTimeOffset now)
        {
            MessageCount++;
            LastSeen = now;
            LastDataHex = CanFrameFormatter.FormatDataHex(frame.Data);
            return this;
        }

        /// <summary>
        /// The hex form of the ID depends on IsExtended, so the same numeric ID can be formatted
        /// differently per frame format.
        /// </summary>
        public CanBusDeviceDiscovered ToRecord() => new()
        {
            InterfaceName = InterfaceName,
            CanId = CanId,
            CanIdHex = CanFrameFormatter.FormatIdHex(CanId, IsExtended),
            IsExtended = IsExtended,
            MessageCount = MessageCount,
            FirstSeen = FirstSeen,
            LastSeen = LastSeen,
            LastDataHex = LastDataHex,
        };
    }
}
