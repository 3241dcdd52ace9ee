/*
 * Reads the open or closed state of a door or window contact sensor for one workflow node and
 * returns it with the sensor name, last change time and battery level. Node settings choose the
 * protocol and therefore the URL, and the JSON reply is mapped onto one fixed output shape. Dry
 * runs send no request and return a closed-door sample instead.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Hospitality;

public sealed class GetDoorStateExecutor : CapabilityExecutor
{
    public override string ConnectorId => "hospitalitySensor";
    public override string CapabilityId => "getDoorState";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var settings = node.Settings;
        // Absent settings fall back to zigbee, an empty address, and the address itself as
        // sensorId.
        var protocol = settings.GetValueOrDefault("protocol")?.ToString() ?? "zigbee";
        var address = settings.GetValueOrDefault("sensorAddress")?.ToString() ?? "";
        var sensorId = settings.GetValueOrDefault("sensorId")?.ToString() ?? address;

        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                open = false,
                sensorId,
                lastChanged = DateTime.UtcNow.AddMinutes(-15).ToString("O"),
                battery = (int?)92,
                ok = true,
                dryRun = true,
            });
        }

        try
        {
            var url = protocol switch
            {
                "zigbee" => $"http://localhost:8080/api/devices/{address}",
                "mqtt" => $"http://localhost:8080/api/mqtt/last/{address}",
                "http" => address.StartsWith("http") ? address : $"http://{address}",
                _ => $"http://{address}"
            };

            using var http = HospitalityHttp.Create(15);
            using var resp = await http.GetAsync(url, ct);

            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
                return FailHttp(node, resp.StatusCode, body, HttpUserMessage(resp.StatusCode, "read the door sensor"));

            var doc = JsonSerializer.Deserialize<JsonElement>(body);

            var isOpen = false;
            // The first field found wins. contact is inverted because contact true means closed,
            // and if none of the three fields is present the door reads closed.
            if (doc.TryGetProperty("contact", out var contactProp)) isOpen = !contactProp.GetBoolean();
            else if (doc.TryGetProperty("open", out var openProp)) isOpen = openProp.GetBoolean();
            else if (doc.TryGetProperty("state", out var stateProp)) isOpen = stateProp.GetString() == "open";

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                open = isOpen,
                sensorId,
                lastChanged = doc.TryGetProperty("last_seen", out var ts) ? ts.GetString() : null,
                battery = doc.TryGetProperty("battery", out var bat) ? bat.GetInt32() : (int?)null,
                ok = true,
            });
        }
        catch (Exception ex)
        {
            // Parse errors, wrong JSON value types and cancellation through ct all end here.
            return FailUser(node, "Unable to read door state. Check sensor connection and settings.", ex, LogLevel.Warning);
        }
    }
}
