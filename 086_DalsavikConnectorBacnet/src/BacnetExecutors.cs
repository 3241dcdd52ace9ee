/*
 * Runs the connector's read and write capabilities against one BACnet/IP device per node
 * execution. Both executors read their settings as strings, validate them in a fixed order and
 * return a failed StepOutcome on the first problem. In dry mode they return a success outcome with
 * isDryRun set, before any name mapping or network call. Otherwise they map names through
 * BacnetConnectionHelper, open a fresh client on a thread-pool thread, send one request and
 * dispose the client. Any exception, from an unsupported name to a device error, is logged and
 * turned into a generic failure message.
 */
using System;
using System.Collections.Generic;
using System.IO.BACnet;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.Bacnet;

// ---------------------------------------------------------------------------
// READ PROPERTY
// ---------------------------------------------------------------------------

public sealed class BacnetReadPropertyExecutor : CapabilityExecutor
{
    /// <summary>
    /// Same ids as the readProperty contract in BacnetConnectorDefinition.
    /// </summary>
    public override string ConnectorId => "bacnet";
    public override string CapabilityId => "readProperty";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device,
        Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        // Missing keys become empty strings that the checks below reject; a missing or non-numeric
        // port falls back to 47808.
        var ipAddress = node.Settings.GetValueOrDefault("ipAddress")?.ToString() ?? "";
        var port = int.TryParse(node.Settings.GetValueOrDefault("port")?.ToString(), out var p) ? p : 47808;
        // deviceId is only checked for presence and echoed in messages and output; the request is
        // addressed by ipAddress and port.
        var deviceId = node.Settings.GetValueOrDefault("deviceId")?.ToString() ?? "";
        var objectType = node.Settings.GetValueOrDefault("objectType")?.ToString() ?? "";
        var objectInstance = node.Settings.GetValueOrDefault("objectInstance")?.ToString() ?? "";
        var propertyId = node.Settings.GetValueOrDefault("propertyId")?.ToString() ?? "presentValue";

        if (string.IsNullOrWhiteSpace(ipAddress))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Device IP Address is required.");
        if (string.IsNullOrWhiteSpace(deviceId))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "BACnet Device Instance is required.");
        if (string.IsNullOrWhiteSpace(objectType))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Object Type is required.");
        if (string.IsNullOrWhiteSpace(objectInstance))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Object Instance is required.");
        // uint.TryParse rejects negative or non-numeric text such as -1 or 3a before anything is
        // sent.
        if (!uint.TryParse(objectInstance, out var instance))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Object Instance must be a positive integer.");

        // Dry runs return here, so a bad property name or object type is not reported until a real
        // run.
        if (ctx.ExecutionMode == ExecutionMode.Dry)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                ok = true,
                value = (object?)null,
                propertyId,
                deviceId,
                isDryRun = true
            });
        }

        // Mapping sits inside the try so an ArgumentException for an unsupported name becomes a
        // failed outcome instead of escaping the executor.
        try
        {
            var bacnetProperty = BacnetConnectionHelper.MapPropertyId(propertyId);
            var objectId = BacnetConnectionHelper.CreateObjectId(objectType, instance);
            var address = BacnetConnectionHelper.CreateAddress(ipAddress, port);

            // The library calls block, so they run on the thread pool; the token only prevents the
            // task from starting if it is already canceled, it does not stop a request in
            // progress.
            return await Task.Run(() =>
            {
                // Disposing at the end of the lambda closes the socket both on success and on the
                // throw below.
                using var client = BacnetConnectionHelper.CreateClient();
                // A false return, a null list and an empty list all count as failure; only the
                // first returned value is passed on.
                if (!client.ReadPropertyRequest(address, objectId, bacnetProperty, out var values)
                    || values == null || values.Count == 0)
                {
                    throw new InvalidOperationException(
                        $"BACnet ReadProperty failed for device {deviceId} {objectType}:{objectInstance}.{propertyId}.");
                }

                var value = BacnetConnectionHelper.ConvertReadValue(values[0]);
                return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
                {
                    ok = true,
                    value,
                    propertyId,
                    deviceId,
                    objectType,
                    objectInstance
                });
            }, ct);
        }
        catch (OperationCanceledException ex)
        {
            // Cancellation is caught before the general handler so it gets its own message;
            // reversing the order would route it into the generic failure text.
            Logger.LogError(ex, "[bacnet.readProperty] BACnet read canceled for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "The operation was canceled before completion.");
        }
        catch (Exception ex)
        {
            // Exception details go only to the log; the node receives a fixed message.
            Logger.LogError(ex, "[bacnet.readProperty] BACnet read failed for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Unable to read the BACnet property. Please check the device connection and configuration.");
        }
    }
}

// ---------------------------------------------------------------------------
// WRITE PROPERTY
// ---------------------------------------------------------------------------

public sealed class BacnetWritePropertyExecutor : CapabilityExecutor
{
    /// <summary>
    /// Same ids as the writeProperty contract in BacnetConnectorDefinition.
    /// </summary>
    public override string ConnectorId => "bacnet";
    public override string CapabilityId => "writeProperty";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device,
        Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var ipAddress = node.Settings.GetValueOrDefault("ipAddress")?.ToString() ?? "";
        var port = int.TryParse(node.Settings.GetValueOrDefault("port")?.ToString(), out var p) ? p : 47808;
        var deviceId = node.Settings.GetValueOrDefault("deviceId")?.ToString() ?? "";
        var objectType = node.Settings.GetValueOrDefault("objectType")?.ToString() ?? "";
        var objectInstance = node.Settings.GetValueOrDefault("objectInstance")?.ToString() ?? "";
        var propertyId = node.Settings.GetValueOrDefault("propertyId")?.ToString() ?? "presentValue";
        var value = node.Settings.GetValueOrDefault("value")?.ToString() ?? "";
        // A missing or non-numeric priority becomes null, so the write is later sent without a
        // priority.
        var priority = int.TryParse(node.Settings.GetValueOrDefault("priority")?.ToString(), out var pri) ? pri : (int?)null;

        // The value setting wins; the node's resolved input is used only when that setting is
        // blank, converted with ToString.
        var inputVal = ResolveInput(node, ctx);
        if (string.IsNullOrWhiteSpace(value) && inputVal != null)
            value = inputVal.ToString() ?? "";

        if (string.IsNullOrWhiteSpace(ipAddress))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Device IP Address is required.");
        if (string.IsNullOrWhiteSpace(deviceId))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "BACnet Device Instance is required.");
        if (string.IsNullOrWhiteSpace(objectType))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Object Type is required.");
        if (string.IsNullOrWhiteSpace(objectInstance))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Object Instance is required.");
        if (!uint.TryParse(objectInstance, out var instance))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Object Instance must be a positive integer.");
        if (string.IsNullOrWhiteSpace(value))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Value is required.");
        // A null priority does not match this pattern, so the 1 to 16 range is enforced only when
        // a priority was given, which also keeps the later byte cast lossless.
        if (priority is < 1 or > 16)
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Priority must be between 1 and 16.");

        if (ctx.ExecutionMode == ExecutionMode.Dry)
        {
            // Echoes the text value as entered, since ParseWriteValue has not run yet in dry mode.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                ok = true,
                propertyId,
                value,
                deviceId,
                isDryRun = true
            });
        }

        try
        {
            var bacnetProperty = BacnetConnectionHelper.MapPropertyId(propertyId);
            var objectId = BacnetConnectionHelper.CreateObjectId(objectType, instance);
            var address = BacnetConnectionHelper.CreateAddress(ipAddress, port);
            // The value's tag is chosen here from objectType, before the client opens; see
            // ParseWriteValue for the cases.
            var bacnetValue = BacnetConnectionHelper.ParseWriteValue(objectType, value);

            return await Task.Run(() =>
            {
                using var client = BacnetConnectionHelper.CreateClient();
                var bValues = new[] { bacnetValue };
                // Without a priority the overload that takes none is used, leaving the priority to
                // the library.
                var success = priority.HasValue
                    ? client.WritePropertyRequest(address, objectId, bacnetProperty, bValues, (byte)priority.Value)
                    : client.WritePropertyRequest(address, objectId, bacnetProperty, bValues);

                // A false return is turned into an exception so it follows the same logging and
                // failure path as transport errors.
                if (!success)
                {
                    throw new InvalidOperationException(
                        $"BACnet WriteProperty failed for device {deviceId} {objectType}:{objectInstance}.{propertyId}.");
                }

                // The output echoes the original text value and the nullable priority, not the
                // parsed BacnetValue.
                return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
                {
                    ok = true,
                    propertyId,
                    value,
                    deviceId,
                    objectType,
                    objectInstance,
                    priority
                });
            }, ct);
        }
        catch (OperationCanceledException ex)
        {
            // Caught before the general handler so cancellation gets its own message.
            Logger.LogError(ex, "[bacnet.writeProperty] BACnet write canceled for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "The operation was canceled before completion.");
        }
        catch (Exception ex)
        {
            // Exception details go only to the log; the node receives a fixed message.
            Logger.LogError(ex, "[bacnet.writeProperty] BACnet write failed for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Unable to write the BACnet property. Please check the device connection and configuration.");
        }
    }
}
