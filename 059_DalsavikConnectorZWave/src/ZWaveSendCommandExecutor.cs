/*
 * Writes one value to a Z-Wave node through the Z-Wave JS UI bridge. After resolving settings, it
 * fails if nodeId, commandClass or property is blank, and a dry run returns an echo of the inputs.
 * Otherwise it converts the text value into a JSON bool, number or string and POSTs it with the
 * command class, endpoint and property. The outcome echoes the converted value and the HTTP
 * status, and timeouts and other errors become failure outcomes.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.ZWave;

public sealed class ZWaveSendCommandExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "zwave";
    public override string CapabilityId => "sendCommand";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var s        = node.Settings;
        var apiUrl   = (s.GetValueOrDefault("apiUrl")?.ToString()
                     ?? device.Configuration.GetValueOrDefault("zwaveApiUrl")?.ToString()
                     ?? "http://localhost:8091").TrimEnd('/');
        var apiKey   = s.GetValueOrDefault("apiKey")?.ToString();
        var nodeId   = s.GetValueOrDefault("nodeId")?.ToString() ?? string.Empty;
        var commandClass = s.GetValueOrDefault("commandClass")?.ToString() ?? string.Empty;
        // Endpoint stays text here and is parsed when the body is built, so a missing or
        // non-numeric endpoint becomes 0.
        var endpoint = s.GetValueOrDefault("endpoint")?.ToString() ?? "0";
        var property = s.GetValueOrDefault("property")?.ToString() ?? string.Empty;
        var value    = s.GetValueOrDefault("value")?.ToString() ?? string.Empty;
        var timeoutMs = int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out var _t) ? _t : 10_000;

        Logger.LogDebug(
            "[zwave.sendCommand] Entry — node='{NodeId}' zwaveNode={ZWaveNodeId} class={CC} prop={Prop} val='{Val}'",
            node.NodeId, nodeId, commandClass, property, value);

        // value is not checked, so an empty value passes and is sent as an empty JSON string.
        if (string.IsNullOrWhiteSpace(nodeId) || string.IsNullOrWhiteSpace(commandClass) ||
            string.IsNullOrWhiteSpace(property))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "nodeId, commandClass, and property are required.");

        // The dry run returns before conversion, so its value is the raw text, and commandSent is
        // reported true although no request is made.
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { nodeId, commandClass, property, value, isSimulated = true, commandSent = true });

        // Determine typed value
        object typedValue = bool.TryParse(value, out var b) ? b
            : int.TryParse(value, out var n) ? n
            : double.TryParse(value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var d) && double.IsFinite(d) ? d
            : value;

        // Conversion tries bool, then int, then finite double, then falls back to the raw string.
        // For example, 'True' gives true, '42' gives 42, and '2.5' or '1e3' give doubles. 'NaN'
        // parses as a double but is not finite, so it stays text, as does 'on'. The anonymous
        // member names become the JSON keys, as in {"commandClass":"Binary
        // Switch","endpoint":0,"property":"targetValue","value":true}.
        var payloadJson = JsonSerializer.Serialize(new
        {
            commandClass = commandClass,
            endpoint     = int.TryParse(endpoint, out var ep) ? ep : 0,
            property     = property,
            value        = typedValue,
        });

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeoutMs);

        try
        {
            using var http    = ZWaveJsClient.Build(apiKey, timeoutMs);
            using var content = new StringContent(payloadJson, Encoding.UTF8, "application/json");
            // Z-Wave JS UI write path: POST /api/nodes/{nodeId}/values with body { commandClass, endpoint, property, value }
            var resp = await http.PostAsync($"{apiUrl}/api/nodes/{nodeId}/values", content, cts.Token);
            var body = await resp.Content.ReadAsStringAsync(cts.Token);

            if (!resp.IsSuccessStatusCode)
                return FailHttp(node, resp.StatusCode, body,
                    HttpUserMessage(resp.StatusCode, "send the Z-Wave command"));

            // The output carries typedValue rather than the raw text, so a caller sees true or 42
            // with their JSON types, alongside the numeric status code.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { nodeId, commandClass, property, value = typedValue,
                      httpStatus = (int)resp.StatusCode });
        }
        catch (OperationCanceledException)
        {
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                $"Command timed out after {timeoutMs}ms.");
        }
        catch (Exception ex)
        {
            return FailUser(node,
                "Unable to complete the Z-Wave request. Check controller settings and connectivity.",
                ex);
        }
    }
}
