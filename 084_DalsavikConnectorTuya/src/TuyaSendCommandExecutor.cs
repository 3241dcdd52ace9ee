/*
 * Reads a Tuya device's address, id, local key and one data point (DP) from the node settings,
 * checks them, and builds a one-entry DPS map. In Validate mode it returns that map without
 * sending it. Otherwise it hands the map to the shared connection manager and returns the DPS map
 * the device sends back. The DP value is either typed from the setting string by ParseDpValue or,
 * with mergeInput on, taken as-is from upstream input via ResolveInput.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Tuya;

/// <summary>
/// Executes tuya.sendCommand — sends a DP write to a Tuya device and returns the DPS response.
/// In Validate mode the command is built but not sent.
/// </summary>
public sealed class TuyaSendCommandExecutor : CapabilityExecutor
{
    private readonly TuyaConnectionManager _connections;

    /// <summary>Creates the executor, injecting the connection manager for TCP communication.</summary>
    public TuyaSendCommandExecutor(TuyaConnectionManager connections)
    {
        _connections = connections;
    }

    /// <summary>Connector identifier — always <c>tuya</c>.</summary>
    public override string ConnectorId => "tuya";
    /// <summary>Capability identifier — always <c>sendCommand</c>.</summary>
    public override string CapabilityId => "sendCommand";

    /// <summary>Sends a DP write to the Tuya device and returns the updated DPS map on success.</summary>
    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        var ip = s.GetValueOrDefault("deviceIp")?.ToString();
        var deviceId = s.GetValueOrDefault("deviceId")?.ToString();
        var localKey = s.GetValueOrDefault("localKey")?.ToString();
        var dpIndex = s.GetValueOrDefault("dpIndex")?.ToString();
        // Only the exact lowercase string "true" turns merging on; a missing setting or any other
        // text, including "True", leaves it off.
        var mergeInput = s.GetValueOrDefault("mergeInput")?.ToString() == "true";

        Logger.LogDebug("[tuya.sendCommand] Entry — node='{NodeId}' ip={Ip} deviceId={DeviceId} dp={DpIndex}",
            node.NodeId, ip, deviceId, dpIndex);

        if (string.IsNullOrWhiteSpace(ip))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Device IP is required.");
        if (string.IsNullOrWhiteSpace(deviceId))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Device ID (gwId) is required.");
        // Null and blank keys are rejected by the first test before Length is read, so any key
        // that is not 16 characters long also fails here.
        if (string.IsNullOrWhiteSpace(localKey) || localKey.Length != 16)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Local Key must be exactly 16 characters.");
        if (string.IsNullOrWhiteSpace(dpIndex))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "DP Index is required.");

        object dpValue;
        if (mergeInput)
        {
            var resolved = ResolveInput(node, ctx);
            // The resolved input is used untyped; if it is null, the raw dpValue string is used
            // without parsing, and an empty string if that setting is also missing.
            dpValue = resolved ?? s.GetValueOrDefault("dpValue")?.ToString() ?? "";
        }
        else
        {
            var raw = s.GetValueOrDefault("dpValue")?.ToString() ?? "";
            dpValue = ParseDpValue(raw);
        }

        // The DP index stays a string key, so "1" is sent as the key "1".
        var dps = new Dictionary<string, object?> { [dpIndex] = dpValue };

        // This returns before the timeout is read and before any network call, so Validate needs
        // no reachable device.
        if (ctx.ExecutionMode == ExecutionMode.Validate)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                dps,
                Validate = true,
                ValidationReason = (string?)null,
                WasValidated = true
            });
        }

        // A missing or non-numeric timeoutMs falls back to 5000 ms; any integer that parses,
        // including zero or a negative number, is passed on unchanged.
        var timeoutMs = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out var t) ? t : 5000;

        var response = await _connections.SendCommandAsync(ip, deviceId, localKey, dps, timeoutMs, ct);

        if (!response.Ok)
        {
            Logger.LogWarning("[tuya.sendCommand] Device {Ip} error: {Error}", ip, response.ErrorMessage);
            // The device error goes to the technical detail and the warning log, while the message
            // shown stays generic.
            return FailUser(node,
                "Unable to send the Tuya command. Check device IP, local key, and DP settings.",
                ex: null,
                level: Microsoft.Extensions.Logging.LogLevel.Warning,
                technicalDetail: response.ErrorMessage);
        }

        // The output carries the DPS map from the device's reply, not the map that was sent.
        var output = new { dps = response.Dps, WasValidated = true, ValidationReason = (string?)null };
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, output);
    }

    private static object ParseDpValue(string raw)
    {
        // The order decides the type: "true" becomes a bool and "42" an int, while "3.5" fails the
        // int parse and becomes a double. With NumberStyles.Any, "1,000" becomes the double 1000,
        // and "on" is returned as a string.
        if (bool.TryParse(raw, out var b)) return b;
        if (int.TryParse(raw, out var i)) return i;
        if (double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var d)) return d;
        return raw;
    }
}
