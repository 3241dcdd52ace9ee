/*
 * Runs the getStatus capability: it reads connection settings from the node, rejects missing
 * values, and in dry-run mode returns fixed sample data without touching the network. Otherwise it
 * asks the injected TuyaConnectionManager for the device's data points. A failed response becomes
 * a user-facing failure that keeps the raw error as technical detail. On success the full DP map
 * is returned with a summary of DPs 20, 22, 23 and 24; the switch falls back to DP 1 when DP 20 is
 * absent or not a boolean.
 */
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using System.Text.Json;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Tuya;

public sealed class TuyaGetStatusExecutor : CapabilityExecutor
{
    private readonly TuyaConnectionManager _connections;

    public TuyaGetStatusExecutor(TuyaConnectionManager connections)
    {
        _connections = connections;
    }

    public override string ConnectorId   => "tuya";
    public override string CapabilityId  => "getStatus";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var settings  = node.Settings;
        var ip        = settings.GetValueOrDefault("deviceIp")?.ToString();
        var deviceId  = settings.GetValueOrDefault("deviceId")?.ToString();
        var localKey  = settings.GetValueOrDefault("localKey")?.ToString();

        Logger.LogDebug("[tuya.getStatus] Entry — node='{NodeId}' ip={Ip} deviceId={DeviceId}", node.NodeId, ip, deviceId);

        if (string.IsNullOrWhiteSpace(ip))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Device IP is required.");
        if (string.IsNullOrWhiteSpace(deviceId))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Device ID (gwId) is required.");
        // Counts characters; the client also rejects a key that does not encode to exactly 16
        // bytes.
        if (string.IsNullOrWhiteSpace(localKey) || localKey.Length != 16)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Local Key must be exactly 16 characters.");

        // Checked after validation, so a dry run still fails on bad settings; the sample includes
        // dryRun = true, a field the live result never has.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                dps    = new Dictionary<string, object?> { ["20"] = true, ["22"] = 500 },
                ok     = true,
                @switch = true,
                brightness = 500,
                colorTemp = (int?)null,
                colorHsv = (string?)null,
                dryRun = true
            });

        // A missing, empty or non-integer timeoutMs falls back to 5000 ms.
        var timeoutMs = int.TryParse(settings.GetValueOrDefault("timeoutMs")?.ToString(), out var _t) ? _t : 5000;

        var response = await _connections.QueryStatusAsync(ip, deviceId, localKey, timeoutMs, ct);

        if (!response.Ok)
        {
            Logger.LogWarning("[tuya.getStatus] Device {Ip} error: {Error}", ip, response.ErrorMessage);
            return FailUser(node, "Unable to read Tuya device status. Check device IP, local key, and network.",
                            null, LogLevel.Warning, technicalDetail: response.ErrorMessage);
        }

        // Extract known DPs into a convenient summary
        bool? switchState    = TryGetBool(response.Dps, "20") ?? TryGetBool(response.Dps, "1");
        // Each helper returns null when the DP is absent or has another JSON kind; for example, a
        // brightness of 500.5 or "500" yields null rather than 500.
        int?  brightness     = TryGetInt(response.Dps, "22");
        int?  colorTemp      = TryGetInt(response.Dps, "23");
        string? colorHsv     = TryGetString(response.Dps, "24");

        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
        {
            dps       = response.Dps,
            ok        = true,
            @switch   = switchState,
            brightness,
            colorTemp,
            colorHsv
        });
    }

    private static bool? TryGetBool(Dictionary<string, JsonElement> dps, string key)
    {
        if (!dps.TryGetValue(key, out var v)) return null;
        if (v.ValueKind is JsonValueKind.True or JsonValueKind.False) return v.GetBoolean();
        return null;
    }

    private static int? TryGetInt(Dictionary<string, JsonElement> dps, string key)
    {
        if (!dps.TryGetValue(key, out var v)) return null;
        return v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : null;
    }

    private static string? TryGetString(Dictionary<string, JsonElement> dps, string key)
    {
        if (!dps.TryGetValue(key, out var v)) return null;
        return v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }
}
