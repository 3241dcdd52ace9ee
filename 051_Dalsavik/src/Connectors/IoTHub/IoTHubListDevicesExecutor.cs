/*
 * Lists devices from an Azure IoT Hub registry for the listDevices capability. It resolves the
 * connection string, cap and timeout from the node, and returns an empty mock result in test mode.
 * Otherwise it pages through a registry query, reducing each device to four string fields until
 * the pages run out or the cap is reached. Timeouts and other errors inside the query become
 * failed outcomes.
 */
using Microsoft.Azure.Devices;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.IoTHub;

public sealed class IoTHubListDevicesExecutor : CapabilityExecutor
{
    public override string ConnectorId => "iothub";
    public override string CapabilityId => "listDevices";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        // The cast of device.Configuration runs only when the node has no connectionString,
        // because ?? skips its right side otherwise.
        var s  = node.Settings;
        // Node settings win; the device configuration is only consulted when the node has no
        // connection string.
        var cs = s.GetValueOrDefault("connectionString")?.ToString()
              ?? ((Dictionary<string, object>)device.Configuration).GetValueOrDefault("connectionString")?.ToString();

        // A missing or non-numeric value falls back to 100. A value of "0" or a negative number
        // makes the loop's Count < maxDevices test fail at once, giving an empty list.
        var maxDevices =
            int.TryParse(s.GetValueOrDefault("maxDevices")?.ToString(), out var md) ? md : 100;
        var timeoutMs =
            int.TryParse(s.GetValueOrDefault("timeoutMs")?.ToString(), out var t) ? t : 10_000;

        if (string.IsNullOrWhiteSpace(cs))
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "IoT Hub connection string is required.");

        // Test mode still requires a connection string but never contacts the hub, and it returns
        // an object with devices and mock fields rather than the bare array of the live path.
        if (ctx.ExecutionMode == ExecutionMode.Test)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { devices = Array.Empty<object>(), mock = true });
        }

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeoutMs);

        try
        {
            using var registry = RegistryManager.CreateFromConnectionString(cs);

            // Use RegistryManager.CreateQuery() for paginated device listing.
            var query   = registry.CreateQuery("SELECT * FROM devices", maxDevices);
            var results = new List<object>();

            while (query.HasMoreResults && results.Count < maxDevices)
            {
                // The linked token fires on the caller's cancellation or after timeoutMs, and it
                // is checked only here, before each page is requested.
                cts.Token.ThrowIfCancellationRequested();
                var page = await query.GetNextAsJsonAsync();

                foreach (var json in page)
                {
                    using var doc   = System.Text.Json.JsonDocument.Parse(json);
                    var root        = doc.RootElement;
                    // An absent property yields null, but a property holding a non-string,
                    // non-null value makes GetString throw, which the general catch turns into a
                    // failure.
                    results.Add(new
                    {
                        deviceId           = root.TryGetProperty("deviceId",           out var id) ? id.GetString() : null,
                        status             = root.TryGetProperty("status",             out var st) ? st.GetString() : null,
                        connectionState    = root.TryGetProperty("connectionState",    out var cs2) ? cs2.GetString() : null,
                        lastActivityTime   = root.TryGetProperty("lastActivityTime",   out var la) ? la.GetString() : null
                    });

                    // With maxDevices 3 and a page of 5, the third add breaks here and the outer
                    // condition then stops the loop, so exactly 3 devices are returned.
                    if (results.Count >= maxDevices)
                        break;
                }
            }

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                JsonSerializer.SerializeToElement(results));
        }
        catch (OperationCanceledException ex)
        {
            // Cancellation through the caller's token also lands here and is reported as a
            // timeout.
            Logger.LogWarning(ex, "[iothub.list] IoT Hub registry request timed out for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                $"Request timed out after {timeoutMs}ms.");
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[iothub.list] IoT Hub registry error for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                $"IoT Hub registry error. Unable to retrieve device list.");
        }
    }
}
