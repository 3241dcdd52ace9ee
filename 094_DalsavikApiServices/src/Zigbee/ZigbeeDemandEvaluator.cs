/*
 * Decides whether Zigbee support or the embedded MQTT broker is needed by scanning registered
 * devices and active workflow graphs. Devices match by connector id or by their "heartbeat:type"
 * configuration value. Workflows match by case-insensitive substring search of the raw graph JSON,
 * which is never parsed. HasDemandAsync covers Zigbee only, while HasMqttBrokerDemandAsync widens
 * this to MQTT and Z-Wave and, when given agents, to workflows those agents reference. Every check
 * returns at the first match.
 */
using Dalsavik.Core.Engine;
using Dalsavik.Core.Persistence;
namespace Dalsavik.Api.Services.Zigbee;
internal static class ZigbeeDemandEvaluator
{
public static bool HasRegisteredZigbeeDevice(IDeviceInstanceRegistry devices)
{
foreach (var d in devices.GetAll())
{
if (IsZigbeeDevice(d))
return true;
}
return false;
}
public static async Task<bool> HasActiveZigbeeWorkflowAsync(IWorkflowRepository workflows, CancellationToken ct = default)
{
// The whole active list is fetched before the loop, so cancellation is checked only between
// workflows, not during the fetch.
var active = await workflows.GetActiveAsync().ConfigureAwait(false);
foreach (var w in active)
{
ct.ThrowIfCancellationRequested();
if (GraphLooksLikeZigbee(w.GraphJson))
return true;
}
return false;
}
public static async Task<bool> HasDemandAsync(
IDeviceInstanceRegistry devices,
IWorkflowRepository workflows,
CancellationToken ct = default)
{
// The in-memory device check runs first, so the repository is queried only when no device matches.
if (HasRegisteredZigbeeDevice(devices))
return true;
return await HasActiveZigbeeWorkflowAsync(workflows, ct).ConfigureAwait(false);
}
public static async Task<bool> HasMqttBrokerDemandAsync(
IDeviceInstanceRegistry devices,
IWorkflowRepository workflows,
CancellationToken ct = default,
IRuntimeAgentRegistry? agents = null)
{
foreach (var d in devices.GetAll())
{
if (DeviceNeedsStudioMqtt(d))
return true;
}
foreach (var w in await workflows.GetActiveAsync().ConfigureAwait(false))
{
ct.ThrowIfCancellationRequested();
if (GraphLooksLikeMqttBrokerDemand(w.GraphJson))
return true;
}
if (agents is null)
return false;
// Each workflow id is looked up once, and ids of zero or below are skipped; agents with ids 3, 3
// and 0 cause a single lookup.
var seenWorkflowIds = new HashSet<int>();
foreach (var agent in agents.GetAll())
{
ct.ThrowIfCancellationRequested();
if (agent.WorkflowId <= 0 || !seenWorkflowIds.Add(agent.WorkflowId))
continue;
// An id with no stored workflow returns null and is skipped.
var wf = await workflows.GetByIdAsync(agent.WorkflowId).ConfigureAwait(false);
if (wf is not null && GraphLooksLikeMqttBrokerDemand(wf.GraphJson))
return true;
}
return false;
}
public static bool DeviceNeedsStudioMqtt(Dalsavik.Core.Connectors.DeviceInstance device)
{
if (IsZigbeeDevice(device))
return true;
if (device.ConnectorId.Equals("mqtt", StringComparison.OrdinalIgnoreCase)
|| device.ConnectorId.Equals("zwave", StringComparison.OrdinalIgnoreCase))
return true;
// This is a substring match, so a type such as "zwave_ping" also counts.
if (device.Configuration.TryGetValue("heartbeat:type", out var type)
&& type?.ToString() is { Length: > 0 } htype)
{
if (htype.Contains("mqtt", StringComparison.OrdinalIgnoreCase)
|| htype.Contains("zigbee", StringComparison.OrdinalIgnoreCase)
|| htype.Contains("zwave", StringComparison.OrdinalIgnoreCase))
return true;
}
return false;
}
public static bool IsZigbeeDevice(Dalsavik.Core.Connectors.DeviceInstance device)
{
if (device.ConnectorId.Equals("zigbee", StringComparison.OrdinalIgnoreCase))
return true;
if (device.Configuration.TryGetValue("heartbeat:type", out var type)
&& type?.ToString() is { Length: > 0 } htype
&& htype.Contains("zigbee", StringComparison.OrdinalIgnoreCase))
return true;
return false;
}
public static bool GraphLooksLikeZigbee(string? graphJson)
{
if (string.IsNullOrWhiteSpace(graphJson))
return false;
// Any mention counts, whether a node type such as "zigbee.switch" or a quoted "zigbee" value
// anywhere in the JSON.
return graphJson.Contains("zigbee.", StringComparison.OrdinalIgnoreCase)
|| graphJson.Contains("\"zigbee\"", StringComparison.OrdinalIgnoreCase);
}
public static bool GraphLooksLikeMqttBrokerDemand(string? graphJson)
{
// Any Zigbee graph is also broker demand, so this check runs before the null or blank guard.
if (GraphLooksLikeZigbee(graphJson))
return true;
if (string.IsNullOrWhiteSpace(graphJson))
return false;
return graphJson.Contains("mqtt.", StringComparison.OrdinalIgnoreCase)
|| graphJson.Contains("\"mqtt\"", StringComparison.OrdinalIgnoreCase)
|| graphJson.Contains("zwave.", StringComparison.OrdinalIgnoreCase)
|| graphJson.Contains("\"zwave\"", StringComparison.OrdinalIgnoreCase);
}
}
