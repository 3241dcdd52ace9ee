/*
 * Binds the Modbus TCP capability ids to executors. The "request" executor and every per-operation
 * subclass forward to ModbusTcpClientHelper.ExecuteRequestAsync with themselves, the node, the
 * device and the execution mode. The subclasses differ only in their LegacyOperation string, which
 * also serves as their CapabilityId. The connection-test executor does its own work: it reads
 * settings with node-over-device precedence, clamps them, answers dry runs without touching the
 * network, and sends a one-register probe through ModbusBridgeComponents. Failed probes, timeouts
 * and errors become user-facing step failures.
 */
using ModbusBridge.Core.Models;
using ModbusBridge.Integration;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.ModbusTcp;

/// <summary>Unified Modbus TCP node — capability resolved as <c>request</c>; operation from settings.</summary>
public sealed class ModbusTcpRequestExecutor : CapabilityExecutor
{
    public override string ConnectorId => "modbusTcp";

    public override string CapabilityId => "request";

    /// <summary>
    /// Only ExecutionMode is taken from the execution context. Nothing else in ctx reaches the
    /// helper.
    /// </summary>
    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        ExecutionContext ctx,
        CancellationToken ct)
        => ModbusTcpClientHelper.ExecuteRequestAsync(this, node, device, ctx.ExecutionMode, ct);
}

/// <summary>Legacy operation-specific executors.</summary>
public abstract class ModbusTcpLegacyExecutor : CapabilityExecutor
{
    /// <summary>
    /// Each subclass returns one of the operation option values from the connector definition. That
    /// value becomes its CapabilityId, even though the definition itself lists only request,
    /// discoverSlaves and testConnection.
    /// </summary>
    protected abstract string LegacyOperation { get; }

    public override string ConnectorId => "modbusTcp";

    public override string CapabilityId => LegacyOperation;

    /// <summary>
    /// This is the same forwarding call as the request executor's. Passing `this` is the only way
    /// the helper can tell the executors apart.
    /// </summary>
    public override Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        ExecutionContext ctx,
        CancellationToken ct)
        => ModbusTcpClientHelper.ExecuteRequestAsync(this, node, device, ctx.ExecutionMode, ct);
}

public sealed class ModbusTcpReadCoilsExecutor : ModbusTcpLegacyExecutor
{
    protected override string LegacyOperation => "readCoils";
}

public sealed class ModbusTcpReadDiscreteInputsExecutor : ModbusTcpLegacyExecutor
{
    protected override string LegacyOperation => "readDiscreteInputs";
}

public sealed class ModbusTcpReadHoldingRegistersExecutor : ModbusTcpLegacyExecutor
{
    protected override string LegacyOperation => "readHoldingRegisters";
}

public sealed class ModbusTcpReadInputRegistersExecutor : ModbusTcpLegacyExecutor
{
    protected override string LegacyOperation => "readInputRegisters";
}

public sealed class ModbusTcpTestConnectionExecutor : CapabilityExecutor
{
    public override string ConnectorId => "modbusTcp";

    public override string CapabilityId => "testConnection";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        ExecutionContext ctx,
        CancellationToken ct)
    {
        try
        {
            var host = Require(node, device, "host");
            var port = GetInt(node, device, "port", 502);
            // Unlike the discovery scan, unit ID 0 is allowed here. A value of -5 becomes 0 and
            // 300 becomes 247.
            var unitId = (byte)Math.Clamp(GetInt(node, device, "unitId", 1), 0, 247);
            var timeoutMs = Math.Clamp(GetInt(node, device, "timeoutMs", 2000), 200, 30000);
            // The probe address is clamped to the ushort range before the cast. For example, 70000
            // becomes 65535 and -1 becomes 0.
            var probe = (ushort)Math.Clamp(GetInt(node, device, "probeRegisterAddress", 0), 0, 65535);

            // A dry run reports connected = true without opening a connection.
            if (ctx.ExecutionMode == ExecutionMode.DryRun)
            {
                return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
                {
                    host,
                    port,
                    unitId,
                    applied = true,
                    connected = true
                });
            }

            // A new ModbusBridgeComponents is created on every call, and the probe reads exactly
            // one register.
            var result = await new ModbusBridgeComponents().Discovery.TestConnectionAsync(
                new ModbusConnectionTestRequest
                {
                    Host = host,
                    Port = port,
                    UnitId = unitId,
                    ConnectTimeout = TimeSpan.FromMilliseconds(timeoutMs),
                    RequestTimeout = TimeSpan.FromMilliseconds(timeoutMs),
                    ProbeRegisterAddress = probe,
                    ProbeRegisterCount = 1
                },
                ct).ConfigureAwait(false);

            // If the probe result carries no Error text, a generic message is used instead.
            if (!result.Ok)
            {
                return FailUser(node, result.Error ?? "Modbus TCP connection test failed.", null, Microsoft.Extensions.Logging.LogLevel.Warning);
            }

            // A Modbus exception reply still counts as connected. isExceptionResponse and
            // exceptionCode show that the device answered with an exception rather than data.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                host,
                port,
                unitId,
                connected = true,
                responseTimeMs = result.ResponseTimeMs,
                isExceptionResponse = result.IsExceptionResponse,
                exceptionCode = result.ExceptionCode
            });
        }
        catch (InvalidOperationException ex)
        {
            return FailUser(node, ex.Message, null, Microsoft.Extensions.Logging.LogLevel.Warning);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // As in discovery, only a cancellation the caller did not request is reported as a
            // timeout. A cancelled ct falls through to the general handler.
            return FailUser(node, "Modbus connection test timed out.", null, Microsoft.Extensions.Logging.LogLevel.Warning);
        }
        catch (Exception ex)
        {
            return FailUser(node, "Modbus connection test failed. Check host, port, and unit ID.", ex, Microsoft.Extensions.Logging.LogLevel.Warning);
        }
    }

    private static string Require(NodeInstance node, DeviceInstance device, string key)
    {
        var value = GetSetting(node, device, key);
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException($"Setting '{key}' is required.");
        }

        return value.Trim();
    }

    /// <summary>
    /// This uses the same node-first, then device, then empty-string lookup as the discovery
    /// executor's copy.
    /// </summary>
    private static string GetSetting(NodeInstance node, DeviceInstance device, string key)
    {
        var fromNode = node.Settings.GetValueOrDefault(key)?.ToString();
        if (!string.IsNullOrWhiteSpace(fromNode))
        {
            return fromNode;
        }

        return device.Configuration.GetValueOrDefault(key)?.ToString() ?? "";
    }

    private static int GetInt(NodeInstance node, DeviceInstance device, string key, int fallback)
    {
        var raw = GetSetting(node, device, key);
        return int.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var v)
            ? v
            : fallback;
    }
}

/// <summary>
/// The write subclasses take the same forwarding path as the reads and differ only in their
/// operation string. Any write-specific checks therefore have to happen inside the shared helper.
/// </summary>
public sealed class ModbusTcpWriteMultipleRegistersExecutor : ModbusTcpLegacyExecutor
{
    protected override string LegacyOperation => "writeMultipleRegisters";
}

public sealed class ModbusTcpWriteSingleCoilExecutor : ModbusTcpLegacyExecutor
{
    protected override string LegacyOperation => "writeSingleCoil";
}

public sealed class ModbusTcpWriteSingleRegisterExecutor : ModbusTcpLegacyExecutor
{
    protected override string LegacyOperation => "writeSingleRegister";
}
