/*
 * Scans a range of Modbus unit IDs on a single host. It reads settings from the node first and the
 * device configuration second, clamps them to safe ranges, and hands them to
 * ModbusBridgeComponents.Discovery.DiscoverSlavesAsync. A dry run echoes the normalized range with
 * an empty slave list and makes no network call. Responders are copied into plain output objects
 * along with a count. Every failure is turned into a user-facing step failure logged at Warning
 * level.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using ModbusBridge.Core.Models;
using ModbusBridge.Integration;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.ModbusTcp;

public sealed class ModbusTcpDiscoverSlavesExecutor : CapabilityExecutor
{
    public override string ConnectorId => "modbusTcp";

    public override string CapabilityId => "discoverSlaves";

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
            // Clamping happens before the byte cast, so the cast cannot wrap. For example, 0
            // becomes 1 and 300 becomes 247.
            var unitStart = (byte)Math.Clamp(GetInt(node, device, "unitIdStart", 1), 1, 247);
            var unitEnd = (byte)Math.Clamp(GetInt(node, device, "unitIdEnd", 32), 1, 247);
            // A reversed range is reduced to a single ID rather than rejected. For example, start
            // 10 and end 5 scans only unit 10.
            if (unitEnd < unitStart)
            {
                unitEnd = unitStart;
            }

            // The same clamped value is used for both the connect timeout and the request timeout.
            var timeoutMs = Math.Clamp(GetInt(node, device, "timeoutMs", 2000), 200, 30000);

            if (ctx.ExecutionMode == ExecutionMode.DryRun)
            {
                return DryRun(node, new
                {
                    host,
                    port,
                    unitIdStart = unitStart,
                    unitIdEnd = unitEnd,
                    slaves = Array.Empty<object>(),
                    applied = true
                });
            }

            var bridge = new ModbusBridgeComponents();
            var found = await bridge.Discovery.DiscoverSlavesAsync(
                new ModbusSlaveDiscoveryRequest
                {
                    Host = host,
                    Port = port,
                    UnitIdStart = unitStart,
                    UnitIdEnd = unitEnd,
                    ConnectTimeout = TimeSpan.FromMilliseconds(timeoutMs),
                    RequestTimeout = TimeSpan.FromMilliseconds(timeoutMs)
                },
                ct).ConfigureAwait(false);

            // Projecting to anonymous objects fixes the output field names regardless of the shape
            // of the discovery library's types.
            var slaves = found.Select(s => new
            {
                host = s.Host,
                port = s.Port,
                unitId = s.UnitId,
                responseTimeMs = s.ResponseTimeMs,
                isExceptionResponse = s.IsExceptionResponse,
                exceptionCode = s.ExceptionCode
            }).ToArray();

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                host,
                port,
                found = slaves.Length,
                slaves
            });
        }
        catch (InvalidOperationException ex)
        {
            // This path is taken only for Require's missing-setting error, so its message is shown
            // as is.
            return FailUser(node, ex.Message, null, LogLevel.Warning);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter treats a cancellation the caller did not request as a timeout. If ct
            // itself was cancelled, the filter fails and the general handler below reports it
            // instead.
            return FailUser(
                node,
                "Modbus slave discovery timed out. Increase timeoutMs or narrow the unit ID range.",
                null,
                LogLevel.Warning);
        }
        catch (Exception ex)
        {
            return FailUser(
                node,
                "Modbus slave discovery failed. Check host, port, and that the device speaks Modbus TCP.",
                ex,
                LogLevel.Warning);
        }
    }

    private static string Require(NodeInstance node, DeviceInstance device, string key)
    {
        // A value that is blank or only whitespace counts as missing. The returned value is
        // trimmed.
        var value = GetSetting(node, device, key);
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException($"Setting '{key}' is required.");
        }

        return value.Trim();
    }

    private static string GetSetting(NodeInstance node, DeviceInstance device, string key)
    {
        // A non-blank node setting overrides the device configuration. A whitespace-only node
        // value falls through to the device.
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
        // Parsing uses the invariant culture and allows integers only. Blank or non-integer text
        // such as "1.5" yields the fallback without any error.
        return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
            ? v
            : fallback;
    }

    private static StepOutcome DryRun(NodeInstance node, object output)
    {
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, output);
    }
}
