/*
 * Performs an Azure IoT Hub operation for a workflow node: a cloud-to-device message, a direct
 * method call, or a patch of the device twin's desired properties. ExecuteAsync reads the
 * connection string and device ID from the node settings first and then from the device
 * configuration. It merges the node's resolved input into the configured payload and, in simulate
 * mode, returns the would-be request without contacting the hub. Otherwise it dispatches on
 * "operation", and any exception from the helpers becomes a failed step. Each helper creates and
 * disposes its own hub client per call.
 */
using Microsoft.Azure.Devices;
using Microsoft.Azure.Devices.Shared;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using System.Text.Json;
using CoreEngine = Dalsavik.Core.Engine;

namespace Dalsavik.Connector.IoTHub;

public sealed class IoTHubSendExecutor : CapabilityExecutor
{
    public override string ConnectorId  => "iothub";
    public override string CapabilityId => "send";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, CoreEngine.ExecutionContext ctx, CancellationToken ct)
    {
        var s        = node.Settings;
        // Device configuration is consulted only when the node setting is absent or null. An empty
        // node setting does not fall back, so it fails the whitespace check below.
        var connStr  = s.GetValueOrDefault("connectionString")?.ToString()
                    ?? device.Configuration.GetValueOrDefault("connectionString")?.ToString();
        var deviceId = s.GetValueOrDefault("deviceId")?.ToString()
                    ?? device.Configuration.GetValueOrDefault("deviceId")?.ToString();
        var operation = s.GetValueOrDefault("operation")?.ToString() ?? "c2d";
        var input     = ResolveInput(node, ctx);

        if (string.IsNullOrWhiteSpace(connStr))  return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "IoT Hub connection string is required.");
        if (string.IsNullOrWhiteSpace(deviceId)) return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Device ID is required.");

        var payload = s.GetValueOrDefault("messagePayload")?.ToString() ?? "{}";
        // A string input is treated as JSON text as-is, and other objects are serialized first. A
        // null merge result or a JsonException leaves the configured payload (default "{}")
        // unchanged.
        if (input is not null)
        {
            try
            {
                var inputJson = input is string inputText
                    ? inputText
                    : JsonSerializer.Serialize(input);

                payload = IoTHubJson.Merge(payload, inputJson) ?? payload;
            }
            catch (JsonException ex)
            {
                Logger.LogDebug(ex, "[{ConnectorId}.{CapabilityId}] Input payload merge skipped.", ConnectorId, CapabilityId);
            }
        }

        // Validation of the connection string and device ID still applies in simulate mode.
        // Returning here means no client is ever created.
        if (ctx.ExecutionMode == ExecutionMode.Simulate)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                operation,
                deviceId,
                payload,
                capturedAtUtc = DateTime.UtcNow,
                simulated = true
            });

        try
        {
            // Any operation value other than "directMethod" or "twinPatch", including the default
            // "c2d" and unknown values, is sent as a cloud-to-device message.
            return operation switch
            {
                "directMethod" => await InvokeDirectMethodAsync(node, connStr, deviceId, s, payload, ct),
                "twinPatch"    => await PatchTwinAsync(node, connStr, deviceId, payload, ct),
                _              => await SendC2DAsync(node, connStr, deviceId, payload, s)
            };
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[iothub.send] IoT Hub send error for node '{NodeId}'.", node.NodeId);
            // The step failure carries a generic message, while the exception itself goes to
            // FailUser and is logged at Warning level.
            return FailUser(node, $"IoT Hub send error. Unable to complete the operation.", ex, level: LogLevel.Warning);
        }
    }

    private async Task<StepOutcome> SendC2DAsync(
        NodeInstance node, string connStr, string deviceId, string payload, Dictionary<string, object> s)
    {
        using var client = ServiceClient.CreateFromConnectionString(connStr);
        var msg = new Message(System.Text.Encoding.UTF8.GetBytes(payload))
        {
            ContentType     = "application/json",
            ContentEncoding = "utf-8"
        };

        var msgProps = s.GetValueOrDefault("messageProps")?.ToString();
        if (!string.IsNullOrWhiteSpace(msgProps))
        {
            try
            {
                // The root must be an object whose values are strings. For {"a":"x","b":1}, "a" is
                // set, then GetString throws InvalidOperationException on 1. That exception is
                // caught, so "a" stays on the message and "b" is dropped.
                var props = JsonDocument.Parse(msgProps).RootElement;
                foreach (var p in props.EnumerateObject())
                    msg.Properties[p.Name] = p.Value.GetString() ?? string.Empty;
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException)
            {
                Logger.LogDebug(ex, "[{ConnectorId}.{CapabilityId}] messageProps JSON invalid — skipping properties.", ConnectorId, CapabilityId);
            }
        }

        await client.SendAsync(deviceId, msg);
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
        {
            operation = "c2d",
            deviceId,
            payload,
            sentAtUtc = DateTime.UtcNow
        });
    }

    private static async Task<StepOutcome> InvokeDirectMethodAsync(
        NodeInstance node, string connStr, string deviceId, Dictionary<string, object> s, string payload, CancellationToken ct)
    {
        var method  = s.GetValueOrDefault("methodName")?.ToString()    ?? "ping";
        // A missing or non-integer methodTimeout gives 30 seconds, and "10" gives 10 seconds.
        var timeout = int.TryParse(s.GetValueOrDefault("methodTimeout")?.ToString(), out var t) ? t : 30;

        using var client  = ServiceClient.CreateFromConnectionString(connStr);
        var directMethod  = new CloudToDeviceMethod(method) { ResponseTimeout = TimeSpan.FromSeconds(timeout) };
        directMethod.SetPayloadJson(payload);

        // The step succeeds whatever status code the device returns. That status is reported in
        // responseStatus for later nodes to inspect.
        var result = await client.InvokeDeviceMethodAsync(deviceId, directMethod, ct);
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
        {
            operation     = "directMethod",
            deviceId,
            method,
            responseStatus = result.Status,
            responsePayload = result.GetPayloadAsJson()
        });
    }

    private static async Task<StepOutcome> PatchTwinAsync(
        NodeInstance node, string connStr, string deviceId, string desiredPatch, CancellationToken ct)
    {
        using var registry = RegistryManager.CreateFromConnectionString(connStr);
        var twin = await registry.GetTwinAsync(deviceId, ct);
        // The payload replaces the desired collection as read. Passing the ETag makes the update
        // conditional on the twin being unchanged since GetTwinAsync, so a concurrent change makes
        // the update throw, and ExecuteAsync reports it as a failure.
        twin.Properties.Desired = new TwinCollection(desiredPatch);
        await registry.UpdateTwinAsync(deviceId, twin, twin.ETag, ct);
        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
        {
            operation    = "twinPatch",
            deviceId,
            appliedPatch = desiredPatch
        });
    }
}
