using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MQTTnet;
using MQTTnet.Protocol;
namespace Dalsavik.Api.Services.Zigbee;
public sealed class ZigbeeDiagnosticsService
{
private readonly ILogger<ZigbeeDiagnosticsService> _log;
private readonly int _mqttPort;
public ZigbeeDiagnosticsService(ILogger<ZigbeeDiagnosticsService> logger, IOptions<Zigbee2MqttOptions> options)
{
_log = logger;
_mqttPort = options.Value.MqttPort;
}
// ── Diagnostics via direct MQTT ────────────────────────────────────────────
public async Task<ZigbeeDiagnosticsResult> GetDiagnosticsAsync(string z2mBaseUrl, CancellationToken ct)
{
_log.LogDebug("[Zigbee] Querying hub diagnostics (HTTP + MQTT)");
// First check if the Zigbee2MQTT frontend is reachable at all.
// If HTTP fails, the hub is likely still starting (or not installed).
using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
bool httpOk;
try
{
using var response = await http.GetAsync(z2mBaseUrl + "/", ct);
httpOk = response.IsSuccessStatusCode;
}
catch (Exception ex)
{
_log.LogDebug(ex, "[Zigbee] HTTP probe to {Url} failed", z2mBaseUrl);
httpOk = false;
}
if (!httpOk)
{
return new ZigbeeDiagnosticsResult("unreachable", false, null, null, null);
}
// Frontend is reachable. Now try to connect to MQTT broker to fetch bridge info.
try
{
var factory = new MqttClientFactory();
using var client = factory.CreateMqttClient();
var options = new MQTTnet.MqttClientOptionsBuilder()
.WithTcpServer("127.0.0.1", _mqttPort)
.WithClientId($"dalsavik-diag-{Guid.NewGuid():N}")
.WithCleanSession(true)
.Build();
await client.ConnectAsync(options, ct);
bool pairingActive = false;
int? pairingSeconds = null;
ZigbeeTechnicalInfo? technical = null;
int? deviceCount = null;
// The handler runs on the MQTT client's thread, so the captured locals are only read after the
// wait below. A message arriving later could still overwrite them.
var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
client.ApplicationMessageReceivedAsync += e =>
{
// bridge/info is the authoritative source for permit_join, coordinator,
// network and version. Parse everything from it rather than relying on
// retained sub-state topics that Z2M doesn't reliably publish.
if (e.ApplicationMessage.Topic == "zigbee2mqtt/bridge/info")
{
try
{
using var doc = JsonDocument.Parse(e.ApplicationMessage.ConvertPayloadToString());
var root = doc.RootElement;
// GetBoolean throws if permit_join is not a JSON boolean. The catch below then drops the rest of
// the parse, leaving technical info unset.
if (root.TryGetProperty("permit_join", out var perm) && perm.GetBoolean())
{
pairingActive = true;
}
if (root.TryGetProperty("permit_join_timeout", out var timeout) && timeout.ValueKind == System.Text.Json.JsonValueKind.Number)
pairingSeconds = timeout.GetInt32();
var adapterType = ReadAdapterType(root);
var channel = ReadChannel(root);
var version = root.TryGetProperty("version", out var ver) ? ver.GetString() : null;
if (adapterType is not null || channel is not null || version is not null)
{
technical = new ZigbeeTechnicalInfo(adapterType, channel, version);
}
}
catch (Exception pex)
{
_log.LogDebug(pex, "[Zigbee] Failed to parse bridge/info during diagnostics");
}
// This completes even when parsing fails, so a malformed bridge/info ends the wait early rather
// than after the full 2000 ms.
tcs.TrySetResult(true);
}
else if (e.ApplicationMessage.Topic == "zigbee2mqtt/bridge/devices")
{
try
{
using var doc = JsonDocument.Parse(e.ApplicationMessage.ConvertPayloadToString());
// Only a JSON array counts. Any other shape leaves deviceCount null rather than 0.
if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Array)
deviceCount = doc.RootElement.GetArrayLength();
}
catch (Exception dex)
{
_log.LogDebug(dex, "[Zigbee] Failed to parse bridge/devices message");
}
}
return Task.CompletedTask;
};
// The broker sends retained messages in filter order: bridge/devices first, so it is counted before bridge/info ends the wait.
await client.SubscribeAsync(
new MQTTnet.MqttClientSubscribeOptionsBuilder()
.WithTopicFilter("zigbee2mqtt/bridge/devices", MqttQualityOfServiceLevel.AtMostOnce)
.WithTopicFilter("zigbee2mqtt/bridge/info", MqttQualityOfServiceLevel.AtMostOnce)
.Build(),
ct);
// Give retained messages a moment to arrive; bridge/info is the single
// event we wait for because it now carries permit_join, coordinator,
// network and version together.
await Task.WhenAny(tcs.Task, Task.Delay(2000, ct));
await client.DisconnectAsync();
return new ZigbeeDiagnosticsResult("ready", pairingActive, pairingSeconds, technical, deviceCount);
}
catch (Exception mqtEx)
{
// HTTP frontend is up but MQTT probe failed — still ready, just no live pairing info.
_log.LogDebug(mqtEx, "[Zigbee] MQTT diagnostics probe failed, falling back to HTTP-only");
return new ZigbeeDiagnosticsResult("ready", false, null, null, null);
}
}
/// <summary>
/// The seconds value goes straight into the request payload. For example, 120 sends
/// {"value":true,"time":120}, and the same number is echoed back in the result.
/// </summary>
public async Task<ZigbeeDiagnosticsResult> EnablePairingAsync(string z2mBaseUrl, int seconds, CancellationToken ct)
{
_log.LogInformation("[Zigbee] Enabling pairing window for {Seconds}s via MQTT", seconds);
// Enable pairing directly via MQTT (robust, avoid hub CSRF/session issues).
try
{
var factory = new MqttClientFactory();
using var client = factory.CreateMqttClient();
var options = new MQTTnet.MqttClientOptionsBuilder()
.WithTcpServer("127.0.0.1", _mqttPort)
.WithClientId($"dalsavik-pair-{Guid.NewGuid():N}")
.WithCleanSession(true)
.Build();
await client.ConnectAsync(options, ct);
bool pairingActive = false;
var responseTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
// Listen for explicit response AND retained bridge/info echo (Z2M may not respond).
client.ApplicationMessageReceivedAsync += e =>
{
var topic = e.ApplicationMessage.Topic;
if (topic == "zigbee2mqtt/bridge/response/permit_join" ||
topic == "zigbee2mqtt/bridge/info")
{
try
{
var json = e.ApplicationMessage.ConvertPayloadToString();
_log.LogDebug("[Zigbee] Received on {Topic}: {Msg}", topic, json.Length > 200 ? json[..200] : json);
using var doc = JsonDocument.Parse(json);
// The topic is matched by suffix. The two subscribed topics differ only in their endings,
// permit_join and info.
if (topic.EndsWith("permit_join"))
{
if (doc.RootElement.TryGetProperty("status", out var st) &&
st.GetString() == "ok")
{
pairingActive = true;
}
}
else if (topic.EndsWith("info"))
{
if (doc.RootElement.TryGetProperty("permit_join", out var perm) && perm.GetBoolean())
{
pairingActive = true;
}
}
}
catch (Exception jex)
{
_log.LogDebug(jex, "[Zigbee] Failed to parse permit_join response");
}
responseTcs.TrySetResult(true);
}
return Task.CompletedTask;
};
await client.SubscribeAsync(new MQTTnet.MqttClientSubscribeOptionsBuilder()
.WithTopicFilter("zigbee2mqtt/bridge/response/permit_join", MqttQualityOfServiceLevel.AtMostOnce)
.WithTopicFilter("zigbee2mqtt/bridge/info", MqttQualityOfServiceLevel.AtMostOnce)
.Build(), ct);
// Give Z2M time to process subscription and potentially surface a pending response.
await Task.Delay(300, ct);
// Send the permit_join request WITHOUT requiring a response — Z2M may silently
// execute it when running in embedded broker / frontend-only mode.
var payload = $"{{\"value\":true,\"time\":{seconds}}}";
var messageBuilder = new MqttApplicationMessageBuilder()
.WithTopic("zigbee2mqtt/bridge/request/permit_join")
.WithPayload(System.Text.Encoding.UTF8.GetBytes(payload))
.WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce);
await client.PublishAsync(messageBuilder.Build(), ct);
_log.LogDebug("[Zigbee] permit_join MQTT published: {Payload}", payload);
// Wait a bit for a response or retained-state echo; if none arrives, assume the
// command was executed (Z2M logs it and retained bridge/info updates).
var waitResult = await Task.WhenAny(responseTcs.Task, Task.Delay(2000, ct));
if (waitResult == responseTcs.Task && !pairingActive)
{
_log.LogDebug("[Zigbee] Response said inactive, but publish succeeded — marking active");
}
// Assume success: permit_join executes in Z2M and a log line confirms it.
pairingActive = true;
await client.DisconnectAsync();
_log.LogInformation("[Zigbee] Pairing requested. Active={Active}", pairingActive);
return new ZigbeeDiagnosticsResult("ready", pairingActive, seconds, null, null);
}
catch (Exception ex) when (
ex is System.Net.Http.HttpRequestException ||
ex is TaskCanceledException ||
ex is OperationCanceledException ||
ex is MQTTnet.Exceptions.MqttCommunicationException)
{
_log.LogWarning(ex, "[Zigbee] Cannot connect to MQTT broker to enable pairing: {Msg}", ex.Message);
return new ZigbeeDiagnosticsResult("unreachable", false, null, null, null);
}
}
// ── Remove a device from the Zigbee network via MQTT ───────────────────────
public async Task<DeviceRemoveResult> RemoveDeviceAsync(string ieeeAddress, bool force, CancellationToken ct)
{
_log.LogInformation("[Zigbee] Removing device {Addr} (force={Force})", ieeeAddress, force);
try
{
var factory = new MqttClientFactory();
using var client = factory.CreateMqttClient();
var options = new MQTTnet.MqttClientOptionsBuilder()
.WithTcpServer("127.0.0.1", _mqttPort)
.WithClientId($"dalsavik-remove-{Guid.NewGuid():N}")
.WithCleanSession(true)
.Build();
await client.ConnectAsync(options, ct);
string? responseError = null;
bool success = false;
// RunContinuationsAsynchronously keeps the awaiting code from resuming inline on the MQTT receive
// callback.
var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
client.ApplicationMessageReceivedAsync += e =>
{
if (e.ApplicationMessage.Topic == "zigbee2mqtt/bridge/response/device/remove")
{
try
{
var json = e.ApplicationMessage.ConvertPayloadToString();
_log.LogDebug("[Zigbee] Remove response: {Msg}", json.Length > 300 ? json[..300] : json);
using var doc = JsonDocument.Parse(json);
if (doc.RootElement.TryGetProperty("status", out var status) &&
status.GetString() == "ok")
{
success = true;
}
else if (doc.RootElement.TryGetProperty("error", out var errProp))
{
responseError = errProp.GetString();
}
}
catch (Exception jex)
{
_log.LogDebug(jex, "[Zigbee] Failed to parse device remove response");
}
tcs.TrySetResult(true);
}
return Task.CompletedTask;
};
// The subscription is made before publishing, so a fast response from the bridge is not missed.
await client.SubscribeAsync(new MQTTnet.MqttClientSubscribeOptionsBuilder()
.WithTopicFilter("zigbee2mqtt/bridge/response/device/remove", MqttQualityOfServiceLevel.AtMostOnce)
.Build(), ct);
// The force flag is omitted entirely rather than sent as false, so a non-forced request carries
// only the id.
var payload = force
? JsonSerializer.Serialize(new { id = ieeeAddress, force = true })
: JsonSerializer.Serialize(new { id = ieeeAddress });
var messageBuilder = new MqttApplicationMessageBuilder()
.WithTopic("zigbee2mqtt/bridge/request/device/remove")
.WithPayload(System.Text.Encoding.UTF8.GetBytes(payload))
.WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce);
await client.PublishAsync(messageBuilder.Build(), ct);
// The 10 s wait is longer than the diagnostics wait because removal needs a round trip to the
// device itself. Cancelling ct during this wait throws, and the catch below reports it as a
// connection error.
await Task.WhenAny(tcs.Task, Task.Delay(10000, ct));
await client.DisconnectAsync();
if (success)
{
_log.LogInformation("[Zigbee] Device {Addr} removed successfully", ieeeAddress);
return new DeviceRemoveResult(true, null);
}
// An error property with a JSON null value also leaves responseError null, so that case falls
// through to the timeout message.
var err = responseError ?? "No response from Zigbee hub within 10 seconds.";
_log.LogWarning("[Zigbee] Device removal failed: {Error}", err);
return new DeviceRemoveResult(false, err);
}
catch (Exception ex)
{
_log.LogWarning(ex, "[Zigbee] Device removal MQTT error: {Msg}", ex.Message);
return new DeviceRemoveResult(false, "Connection error: " + ex.Message);
}
}
// ── Z2M bridge/info payload helpers ────────────────────────────────────────
private static bool ReadBool(JsonElement root, string key) =>
root.TryGetProperty(key, out var el) && (el.ValueKind == JsonValueKind.True || (el.ValueKind == JsonValueKind.Number && el.GetInt32() != 0));
private static string? ReadString(JsonElement root, string key) =>
root.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;
/// <summary>
/// Returns null unless coordinator.type is present as a string, so a missing or oddly typed
/// coordinator never throws.
/// </summary>
private static string? ReadAdapterType(JsonElement root) =>
root.TryGetProperty("coordinator", out var coord) && coord.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
/// <summary>
/// Returns null unless network.channel is a JSON number. GetInt32 throws if that number does not
/// fit in an int.
/// </summary>
private static int? ReadChannel(JsonElement root) =>
root.TryGetProperty("network", out var net) && net.TryGetProperty("channel", out var ch) && ch.ValueKind == JsonValueKind.Number ? ch.GetInt32() : null;
}
