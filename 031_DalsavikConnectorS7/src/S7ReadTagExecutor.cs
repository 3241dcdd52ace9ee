/**
 * Dalsavik openflow — module S7ReadTagExecutor
 *
 * Role: Read a tag from a Siemens S7 PLC executor (s7/readTag)
 * Exports: S7ReadTagExecutor
 * Depends on: Dalsavik.Core.Connectors, Dalsavik.Core.Engine, S7.Net (external NuGet), S7SettingsMapper.cs
 *
 * Security:  declares SideEffectFree = true (from S7ConnectorDefinition) — a
 *            tag read has no physical side effects and is safe to auto-run.
 *            host/rack/slot/cpuType and address/dataType all come from the
 *            NodeInstance settings (operator-supplied config).
 *            No credentials are logged or exposed.
 *            No dll loaded at runtime — S7.Net is a NuGet package resolved at
 *            build time.
 *
 * When the execution mode is DryRun:
 *   Returns StepOutcome.Ok with ok=true, value="0", address=<address> without
 *   opening a PLC connection.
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
/// Opens a fresh read-only S7 PLC connection per step and reads the tag at
/// the configured address.
/// </summary>
public sealed class S7ReadTagExecutor : CapabilityExecutor
{
    public override string ConnectorId => "s7";
    public override string CapabilityId => "readTag";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        Dalsavik.Core.Engine.ExecutionContext ctx,
        CancellationToken ct)
    {
        // Connection-level settings — from the node settings.
        var host = node.Settings.GetValueOrDefault("host")?.ToString() ?? "";
        // Non-numeric input such as "abc" falls back silently, to rack 0 and slot 1, rather than
        // failing the step.
        var rack = int.TryParse(node.Settings.GetValueOrDefault("rack")?.ToString(), out var r) ? r : 0;
        var slot = int.TryParse(node.Settings.GetValueOrDefault("slot")?.ToString(), out var s) ? s : 1;
        // An absent or unrecognised cpuType is read as S71200.
        var cpuType = S7SettingsMapper.ParseCpuType(node.Settings.GetValueOrDefault("cpuType")?.ToString());

        // Per-capability settings — from the NodeInstance.
        var address = node.Settings.GetValueOrDefault("address")?.ToString() ?? "";
        // In this method dataType only changes how the result is formatted. The read itself is
        // driven by the address string alone.
        var dataType = node.Settings.GetValueOrDefault("dataType")?.ToString() ?? "real";

        // Validate required fields.
        if (string.IsNullOrWhiteSpace(host))
        {
            // Host is checked before address, so only the first missing field is reported.
            Logger.LogWarning(
                "[s7.readTag] Missing PLC IP address for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "PLC IP Address is required.");
        }

        if (string.IsNullOrWhiteSpace(address))
        {
            Logger.LogWarning(
                "[s7.readTag] Missing address for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Address is required.");
        }

        // ── Dry-run short-circuit ─────────────────────────────────────────
        // In DryRun mode skip the S7 call entirely — tests run without a PLC.
        if (ctx.ExecutionMode == Dalsavik.Core.Engine.ExecutionMode.DryRun)
        {
            // This runs after validation, so a dry run still fails on a missing host or address.
            // It returns "0" whatever the dataType, plus a dryRun flag.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                ok = true,
                value = "0",
                address,
                dryRun = true
            });
        }

        // ── Normal execution — open S7 connection, read tag ───────────────
        try
        {
            // Plc is IDisposable — the connection is held only for this read.
            using var plc = new Plc(cpuType, host, (short)rack, (short)slot);
            // Open and Read are synchronous. A refused connection or a bad address throws into the
            // catch below.
            plc.Open();

            var rawValue = plc.Read(address);
            var value = FormatValue(rawValue, dataType);

            // This completed await is the method's only await. The step therefore runs
            // synchronously up to its return.
            await Task.CompletedTask;

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                ok = true,
                value,
                address
            });
        }
        catch (Exception ex)
        {
            // Raw exception not exposed in Error field (classification:sensitive).
            Logger.LogError(ex, "[s7.readTag] S7 read failed for node '{NodeId}'.", node.NodeId);
            // The caller sees only this fixed message. The exception detail goes to the log alone.
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "S7 read failed due to a connection or PLC communication error. Please verify PLC settings and try again.");
        }
    }

    /// <summary>
    /// Formats a raw PLC value to a string based on the declared data type.
    /// </summary>
    private static string FormatValue(object? raw, string dataType)
    {
        // A "real" that arrives as a uint is reinterpreted bit for bit: 0x3F800000 gives "1". An
        // "int" that arrives as a ushort is reinterpreted as signed: 0xFFFF gives "-1". The
        // invariant culture keeps 1.5 as "1.5" on every host. An unknown dataType falls through to
        // ToString.
        return dataType switch
        {
            "bool" => Convert.ToBoolean(raw).ToString(CultureInfo.InvariantCulture),
            "real" => raw is uint bits
                ? BitConverter.UInt32BitsToSingle(bits).ToString(CultureInfo.InvariantCulture)
                : Convert.ToSingle(raw, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
            "int" => raw is ushort word
                ? unchecked((short)word).ToString(CultureInfo.InvariantCulture)
                : Convert.ToInt16(raw, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
            "dword" => Convert.ToUInt32(raw, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
            "byte" => Convert.ToByte(raw, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
            "string" => raw?.ToString() ?? "",
            _ => raw?.ToString() ?? "",
        };
    }
}
