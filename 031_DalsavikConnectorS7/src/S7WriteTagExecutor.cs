/**
 * Dalsavik openflow — module S7WriteTagExecutor
 *
 * Role: Write a tag value to a Siemens S7 PLC executor
 *   (s7/writeTag)
 * Exports: S7WriteTagExecutor
 * Depends on: Dalsavik.Core.Connectors, Dalsavik.Core.Engine,
 *             S7.Net (external NuGet), S7SettingsMapper.cs
 *
 * Security:  classification:normal — standard executor.
 *            Security level is declared on the CAPABILITY contract
 *            (SecurityLevel.DangerousWrite), not the executor. Approval-required
 *            enforcement happens at the capability layer in the engine.
 *            This executor does NOT self-gate on Mode.
 *            All settings come from the resolved NodeInstance, including
 *            host/rack/slot/cpuType. value is operator-supplied
 *            (classification:normal).
 *            No credentials are logged or exposed.
 *            No dll loaded at runtime — S7.Net is a NuGet package resolved at
 *            build time.
 *
 * When the execution mode is DryRun:
 *   Returns StepOutcome.Ok with result="dry-run" without opening a S7 connection.
 *
 * Connection management:
 *   Uses a `using` block — the S7 Plc is connected per-execution and disposed
 *   when the block exits.
 */

using System.Globalization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using S7.Net;

namespace Dalsavik.Connector.S7;

/// <summary>
/// Opens a fresh writable S7 PLC connection per step and writes the given value
/// to the tag at the configured address.
/// </summary>
public sealed class S7WriteTagExecutor : CapabilityExecutor
{
    public override string ConnectorId => "s7";
    public override string CapabilityId => "writeTag";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        Dalsavik.Core.Engine.ExecutionContext ctx,
        CancellationToken ct)
    {
        // Connection-level settings — from the node settings.
        var host = node.Settings.GetValueOrDefault("host")?.ToString() ?? "";
        // These are the same fallbacks as in readTag: rack 0, slot 1 and CPU S71200.
        var rack = int.TryParse(node.Settings.GetValueOrDefault("rack")?.ToString(), out var r) ? r : 0;
        var slot = int.TryParse(node.Settings.GetValueOrDefault("slot")?.ToString(), out var s) ? s : 1;
        var cpuType = S7SettingsMapper.ParseCpuType(node.Settings.GetValueOrDefault("cpuType")?.ToString());

        // Per-capability settings — from the NodeInstance.
        var address = node.Settings.GetValueOrDefault("address")?.ToString() ?? "";
        var dataType = node.Settings.GetValueOrDefault("dataType")?.ToString() ?? "real";
        // A non-string setting arrives as its ToString form. An absent value becomes "" and is
        // rejected below.
        var rawValue = node.Settings.GetValueOrDefault("value")?.ToString() ?? "";

        // Validate required fields.
        if (string.IsNullOrWhiteSpace(host))
        {
            Logger.LogWarning(
                "[s7.writeTag] Missing PLC IP address for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "PLC IP Address is required.");
        }

        if (string.IsNullOrWhiteSpace(address))
        {
            Logger.LogWarning(
                "[s7.writeTag] Missing address for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Address is required.");
        }

        // The value is checked last. It is the only field not shared with readTag.
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            Logger.LogWarning(
                "[s7.writeTag] Missing value for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Value is required.");
        }

        // Parse value according to declared data type before opening a connection.
        if (!TryParseValue(rawValue, dataType, out var typedValue, out var parseError))
        {
            // Parsing runs before the dry-run check and before any connection. A dry run therefore
            // rejects a bad value exactly as a live run does.
            Logger.LogWarning(
                "[s7.writeTag] Invalid value '{Value}' for dataType '{DataType}' on node '{NodeId}'.",
                rawValue, dataType, node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, parseError);
        }

        // ── Dry-run short-circuit ─────────────────────────────────────────
        // In DryRun mode skip the S7 call entirely — tests run without a PLC.
        if (ctx.ExecutionMode == Dalsavik.Core.Engine.ExecutionMode.DryRun)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                ok = true,
                result = "dry-run",
                address,
                dryRun = true
            });
        }

        // ── Normal execution — open S7 connection, write tag ──────────────
        try
        {
            // The PLC is reached only after every check has passed. A new connection is opened and
            // disposed on each execution.
            using var plc = new Plc(cpuType, host, (short)rack, (short)slot);
            plc.Open();
            // The CLR type from TryParseValue is the type that gets written. "real" 1.5 is sent as
            // a float, and "int" -1 as a short.
            plc.Write(address, typedValue);

            await Task.CompletedTask;

            // The result echoes the unparsed text. " 2.5 " passes the float parse because of
            // NumberStyles.Float, and appears here with its spaces.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                ok = true,
                result = $"wrote {rawValue} to {address}"
            });
        }
        catch (Exception ex)
        {
            // Raw exception not exposed in Error field (classification:sensitive).
            Logger.LogError(ex, "[s7.writeTag] S7 write failed for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "S7 write failed due to a connection or PLC communication error. Please verify PLC settings and try again.");
        }
    }

    /// <summary>
    /// Parses the raw string value from config into a type suitable for S7.Write.
    /// Returns false with an error message if the value cannot be converted.
    /// </summary>
    private static bool TryParseValue(string raw, string dataType, out object typedValue, out string error)
    {
        error = "";
        // Ranges follow the .NET type: "int" takes -32768..32767, "byte" 0..255, and "dword"
        // 0..4294967295, with no sign allowed. "40000" therefore fails as "int".
        switch (dataType)
        {
            case "bool":
                // Accepts "true" or "false" in any case. "1" and "0" are rejected.
                if (bool.TryParse(raw, out var b)) { typedValue = b; return true; }
                break;
            case "real":
                // Exponents such as "1e3" are allowed. Only '.' is a decimal point, so "1,5"
                // fails.
                if (float.TryParse(raw, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var f))
                { typedValue = f; return true; }
                break;
            case "int":
                if (short.TryParse(raw, System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out var sh))
                { typedValue = sh; return true; }
                break;
            case "dword":
                if (uint.TryParse(raw, System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out var ui))
                { typedValue = ui; return true; }
                break;
            case "byte":
                if (byte.TryParse(raw, System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out var by))
                { typedValue = by; return true; }
                break;
            case "string":
                // A string value always succeeds. Length is not checked here.
                typedValue = raw;
                return true;
        }

        // An unknown dataType such as "word" ends here and always fails. typedValue must still be
        // assigned, but on this path only error is used.
        typedValue = raw;
        error = $"Value '{raw}' is not valid for data type '{dataType}'.";
        return false;
    }
}
