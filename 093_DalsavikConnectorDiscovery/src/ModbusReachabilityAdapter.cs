using ModbusBridge.Core.Models;
using ModbusBridge.Integration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.Discovery;

/// <summary>
/// Modbus TCP heartbeat: each sync sends one FC03 probe; any reply (an exception reply
/// included) records a heartbeat.
/// </summary>
public sealed class ModbusReachabilityAdapter : HeartbeatAdapterBase
{
    private readonly string _host;
    private readonly int _port;
    private readonly byte _unitId;
    private readonly int _intervalSeconds;
    private readonly ModbusBridgeComponents _components = new();
    private readonly ILogger<ModbusReachabilityAdapter> _log;

    public override string DeviceInstanceId { get; }
    public override string ProtocolType => "Modbus TCP";
    public override int ExpectedIntervalSeconds => _intervalSeconds;

    public ModbusReachabilityAdapter(
        string deviceInstanceId,
        Dictionary<string, object?> config,
        ILogger<ModbusReachabilityAdapter>? logger = null)
    {
        DeviceInstanceId = deviceInstanceId;
        _log = logger ?? NullLogger<ModbusReachabilityAdapter>.Instance;
        // Heartbeat-specific keys win over the connector's plain host/port/unitId keys. Blank
        // values count as missing at each step.
        _host = GetStr(config, "heartbeat:modbus:host") ?? GetStr(config, "host") ?? "127.0.0.1";
        _port = GetInt(config, "heartbeat:modbus:port", GetInt(config, "port", 502));
        // Clamped to 0..247 before the byte cast so an out-of-range id cannot wrap.
        _unitId = (byte)Math.Clamp(GetInt(config, "heartbeat:modbus:unitId", GetInt(config, "unitId", 1)), 0, 247);
        _intervalSeconds = GetInt(config, "heartbeat:intervalSeconds", 60);
    }

    public async Task SyncReachabilityAsync(CancellationToken ct)
    {
        var result = await _components.Discovery.TestConnectionAsync(new ModbusConnectionTestRequest
        {
            Host = _host,
            Port = _port,
            UnitId = _unitId,
        }, ct).ConfigureAwait(false);

        // Only a successful test records a heartbeat. A failure is logged at debug level and
        // leaves the last heartbeat as it was.
        if (result.Ok)
        {
            RecordHeartbeat(DateTime.UtcNow);
        }
        else
        {
            _log.LogDebug("[ModbusAdapter] {Host}:{Port} unit {Unit} unreachable: {Error}", _host, _port, _unitId, result.Error);
        }
    }

    /// <summary>
    /// Non-string values go through ToString and are trimmed. A whitespace-only value gives null,
    /// so the caller's fallback applies.
    /// </summary>
    private static string? GetStr(Dictionary<string, object?> cfg, string key)
        => cfg.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v?.ToString()) ? v!.ToString()!.Trim() : null;

    /// <summary>
    /// Text that does not parse as an int gives def.
    /// </summary>
    private static int GetInt(Dictionary<string, object?> cfg, string key, int def)
        => int.TryParse(GetStr(cfg, key), out var i) ? i : def;
}
