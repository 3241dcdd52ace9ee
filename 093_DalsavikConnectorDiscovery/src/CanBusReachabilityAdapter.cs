/*
 * Records a heartbeat whenever a CAN frame matching an optional ID filter arrives within two
 * seconds on the configured interface. The constructor reads the interface, interval, simulation
 * flag and CAN ID from config, with heartbeat-prefixed keys winning over shorter ones for the
 * interface and ID. It builds one CanBusBridgeComponents that is kept for the adapter's lifetime.
 * SyncReachabilityAsync builds the filter, receives once and, on success, calls RecordHeartbeat
 * from the base class. Receive failures other than cancellation are only logged, so a missing
 * heartbeat is what reflects a quiet bus.
 */
using System.Globalization;
using CanBusBridge.Core.Logging;
using CanBusBridge.Core.Models.Workflow;
using CanBusBridge.Integration;
using CanBusBridge.Transport.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.Discovery;

/// <summary>
/// Passive CAN heartbeat using CanBusBridge's multi-ID receive path.
/// Success means traffic is present — not that any particular signal value decoded.
/// </summary>
public sealed class CanBusReachabilityAdapter : HeartbeatAdapterBase
{
    private readonly string _interfaceName;
    private readonly uint? _canId;
    private readonly bool _forceSimulation;
    private readonly int _intervalSeconds;
    private readonly CanBusBridgeComponents _components;
    private readonly ILogger<CanBusReachabilityAdapter> _log;

    public override string DeviceInstanceId { get; }
    public override string ProtocolType => "CAN Bus";
    public override int ExpectedIntervalSeconds => _intervalSeconds;

    public CanBusReachabilityAdapter(
        string                              deviceInstanceId,
        Dictionary<string, object?>         config,
        ILogger<CanBusReachabilityAdapter>? logger = null)
    {
        DeviceInstanceId = deviceInstanceId;
        _log = logger ?? NullLogger<CanBusReachabilityAdapter>.Instance;

        _interfaceName = GetStr(config, "heartbeat:canbus:interface")
                      ?? GetStr(config, "interface")
                      ?? "vcan0";

        _intervalSeconds = GetInt(config, "heartbeat:intervalSeconds", 30);

        // Simulation is forced on every non-Linux platform regardless of config; on Linux either
        // key must hold text that bool.TryParse reads as true.
        _forceSimulation =
            GetBool(config, "forceSimulation") ||
            GetBool(config, "heartbeat:canbus:forceSimulation") ||
            !OperatingSystem.IsLinux();

        var canIdRaw = GetStr(config, "heartbeat:canbus:canId")
                    ?? GetStr(config, "canId")
                    ?? GetStr(config, "id");
        // Without any ID key _canId stays null and any ID counts as traffic; a value that does not
        // parse throws from the constructor.
        if (!string.IsNullOrWhiteSpace(canIdRaw))
            _canId = ParseCanId(canIdRaw);

        var transportOptions = new CanBusTransportOptions { ForceSimulation = _forceSimulation };
        _components = new CanBusBridgeComponents(transportOptions);

        _log.LogDebug(
            "[CanBusAdapter] Initialized. Device={Id} Interface={Interface} CanId={CanId}",
            deviceInstanceId,
            _interfaceName,
            _canId?.ToString("X", CultureInfo.InvariantCulture) ?? "(any)");
    }

    public async Task SyncReachabilityAsync(CancellationToken ct)
    {
        IReadOnlyList<CanBusIdFilter>? filters = null;
        // For example 0x18FF0001 gets the 29-bit mask and IsExtended true, while 0x180 gets mask
        // 0x7FF and IsExtended false.
        if (_canId is { } canId)
        {
            // A configured ID above 0x7FF is an extended 29-bit ID: extended frames are compared on
            // all 29 bits; otherwise a mask of 0x7FF compares the low 11 bits, the standard-ID width.
            filters = new[]
            {
                new CanBusIdFilter { Id = canId, Mask = canId > 0x7FFu ? 0x1FFFFFFFu : 0x7FFu, IsExtended = canId > 0x7FFu },
            };
        }

        try
        {
            // The fixed two-second timeout is independent of ExpectedIntervalSeconds; a result
            // that is not a success records nothing.
            var result = await _components.Transport.ReceiveAsync(new CanBusReceiveRequest
            {
                InterfaceName = _interfaceName,
                Timeout = TimeSpan.FromSeconds(2),
                IdFilters = filters,
                AcceptExtendedIds = true,
            }, ct).ConfigureAwait(false);

            if (result.IsSuccess)
            {
                RecordHeartbeat(DateTime.UtcNow);
                _log.LogDebug(
                    "[CanBusAdapter] Traffic detected on {Interface} for device {Id} (CAN ID filter={CanId}; signal value not evaluated).",
                    _interfaceName,
                    DeviceInstanceId,
                    _canId?.ToString("X", CultureInfo.InvariantCulture) ?? "any");
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the caller's stop request is not treated like a quiet bus.
            throw;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "[CanBusAdapter] Passive receive failed for device {Id}.", DeviceInstanceId);
        }
    }

    /// <summary>
    /// Accepts 0x-prefixed hex or plain decimal, so "0x180" and "384" give the same ID, while "180"
    /// without the prefix reads as decimal 180.
    /// </summary>
    private static uint ParseCanId(string raw)
    {
        raw = raw.Trim();
        if (raw.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return uint.Parse(raw[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture);

        return uint.Parse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Non-string values are turned into text with ToString and trimmed, so a numeric config entry
    /// also works as an interface or ID.
    /// </summary>
    private static string? GetStr(Dictionary<string, object?> cfg, string key)
    {
        if (!cfg.TryGetValue(key, out var v) || v is null) return null;
        return v.ToString()?.Trim();
    }

    /// <summary>
    /// A missing key, a null value or text that is not an integer yields the default.
    /// </summary>
    private static int GetInt(Dictionary<string, object?> cfg, string key, int def)
    {
        if (!cfg.TryGetValue(key, out var v) ||
            !int.TryParse(v?.ToString(), out var i))
            return def;
        return i;
    }

    /// <summary>
    /// Only text that bool.TryParse reads as true returns true, so "1" or "yes" count as false
    /// here.
    /// </summary>
    private static bool GetBool(Dictionary<string, object?> cfg, string key)
    {
        if (!cfg.TryGetValue(key, out var v)) return false;
        return bool.TryParse(v?.ToString(), out var b) && b;
    }
}
