/*
 * Sends one downlink message to a LoRaWAN device and reports the result as a step outcome.
 * Settings are read from the node, most of them passed through global-variable resolution, and are
 * then checked in a fixed order. The first missing value ends the step with a failure. The payload
 * is encoded and wrapped in a provider-specific JSON body, and a dry run stops at that point.
 * Otherwise the body is posted over HTTP when transport is "ttnHttp", and published to an MQTT
 * broker for any other transport value.
 */
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;
using MQTTnet;
using Dalsavik.Core.Connectors;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.LoRaWan;

/// <summary>
/// Sends a LoRaWAN downlink to a device via TTN (HTTP v3) or ChirpStack (MQTT).
/// TTN uses the HTTP API by default.
/// Node vocabulary: provider, applicationId, deviceId, transport, host, port, + broker/TLS settings.
/// </summary>
public sealed class LoRaWanDownlinkExecutor : CapabilityExecutor
{
    /// <inheritdoc/>
    public override string ConnectorId => "lorawan";
    /// <inheritdoc/>
    public override string CapabilityId => "downlink";

    /// <summary>
    /// Problems found by its checks, or caught around encoding and sending, come back as Fail
    /// outcomes rather than as exceptions.
    /// </summary>
    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node,
        DeviceInstance device,
        ExecutionContext ctx,
        CancellationToken ct)
    {
        var s = node.Settings;
        var input = ResolveInput(node, ctx);

        var provider    = await ResolveSettingWithGlobalVariablesAsync(LoRaWanShared.S(s, "provider",      "ttn"), input, ctx, ct) ?? "ttn";
        // transport, payloadEncoding and confirmed are read as literal settings and are not
        // resolved against global variables, so they must be fixed values.
        var transport   = LoRaWanShared.S(s, "transport", "ttnHttp");
        var applicationId = await ResolveSettingWithGlobalVariablesAsync(LoRaWanShared.S(s, "applicationId", ""), input, ctx, ct);
        var tenantId    = await ResolveSettingWithGlobalVariablesAsync(LoRaWanShared.S(s, "tenantId", "ttn"), input, ctx, ct) ?? "ttn";
        var deviceId    = await ResolveSettingWithGlobalVariablesAsync(LoRaWanShared.S(s, "deviceId", ""), input, ctx, ct);
        var devEui      = await ResolveSettingWithGlobalVariablesAsync(LoRaWanShared.S(s, "devEui", ""), input, ctx, ct);
        var apiKey      = await ResolveSettingWithGlobalVariablesAsync(LoRaWanShared.S(s, "apiKey", ""), input, ctx, ct);
        var clusterHost = await ResolveSettingWithGlobalVariablesAsync(LoRaWanShared.S(s, "clusterHost", "eu1.cloud.thethings.network"), input, ctx, ct) ?? "eu1.cloud.thethings.network";
        var payloadRaw  = await ResolveSettingWithGlobalVariablesAsync(LoRaWanShared.S(s, "payload", ""), input, ctx, ct);
        var encoding    = LoRaWanShared.S(s, "payloadEncoding", "base64");
        // Only the exact lowercase string "true" turns on a confirmed downlink; "True" or "1"
        // leave it false.
        var confirmed   = LoRaWanShared.S(s, "confirmed", "") == "true";
        // A value that does not parse as an integer, such as "abc" or a null result, falls back to
        // port 1. The range is not checked here.
        if (!int.TryParse(await ResolveSettingWithGlobalVariablesAsync(LoRaWanShared.S(s, "fPort", "1"), input, ctx, ct), out var fPort)) fPort = 1;

        if (string.IsNullOrWhiteSpace(applicationId))
        {
            Logger.LogWarning("[lorawan.downlink] Missing applicationId for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Application ID is required.");
        }

        // The device identity that is required depends on provider: "chirpstack" needs devEui,
        // "ttn" needs deviceId, and any other provider value passes with neither.
        if (provider == "chirpstack" && string.IsNullOrWhiteSpace(devEui))
        {
            Logger.LogWarning("[lorawan.downlink] Missing DevEUI for ChirpStack downlink on node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "DevEUI is required for ChirpStack downlinks.");
        }

        if (provider == "ttn" && string.IsNullOrWhiteSpace(deviceId))
        {
            Logger.LogWarning("[lorawan.downlink] Missing deviceId for TTN downlink on node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Device ID is required for TTN downlinks.");
        }

        if (string.IsNullOrWhiteSpace(payloadRaw))
        {
            Logger.LogWarning("[lorawan.downlink] Missing payload for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Downlink payload is required.");
        }

        string payload;
        try
        {
            // Encoding errors are logged in full, but the caller only sees a generic message.
            payload = LoRaWanShared.EncodePayload(payloadRaw, encoding);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[lorawan.downlink] Payload encoding failed for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Downlink payload could not be encoded. Please verify the payload format and encoding.");
        }

        var bodyJson = LoRaWanShared.BuildDownlinkJson(provider, fPort, payload, confirmed);

        // The dry-run check comes after validation and encoding, so a dry run still reports bad
        // settings, but it opens no connection.
        if (ctx.ExecutionMode == Dalsavik.Core.Engine.ExecutionMode.DryRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { dryRun = true, provider, deviceId, devEui, fPort, ts = DateTime.UtcNow, simulated = true });

        // HTTP transport (preferred for TTN)
        if (transport == "ttnHttp")
        {
            if (provider != "ttn")
            {
                Logger.LogWarning("[lorawan.downlink] TTN HTTP transport used with non-TTN provider on node '{NodeId}'.", node.NodeId);
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "TTN HTTP transport is only supported for TTN network server.");
            }

            if (string.IsNullOrWhiteSpace(apiKey))
            {
                Logger.LogWarning("[lorawan.downlink] Missing TTN API key for HTTP downlink on node '{NodeId}'.", node.NodeId);
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "TTN API key is required for HTTP downlink.");
            }

            var url = LoRaWanShared.BuildTtnHttpDownlinkUrl(clusterHost, applicationId!, deviceId!);
            // The handler is shared across clients, so disposeHandler false keeps this using
            // declaration from disposing it for other callers.
            using var http = new HttpClient(Dalsavik.Core.Connectors.SharedHttpHandler.Instance, disposeHandler: false);
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
            using var content = new StringContent(bodyJson, Encoding.UTF8, "application/json");

            try
            {
                var res = await http.PostAsync(url, content, ct);
                if (!res.IsSuccessStatusCode)
                {
                    // For a non-success status, the response body is read and passed to FailHttp
                    // together with a user message chosen by status code.
                    var txt = await res.Content.ReadAsStringAsync(ct);
                    return FailHttp(node, res.StatusCode, txt, HttpUserMessage(res.StatusCode, "send the TTN downlink"));
                }

                return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { sent = true, provider, deviceId, devEui, fPort, url, ts = DateTime.UtcNow });
            }
            catch (Exception ex)
            {
                // Cancellation through ct also lands here and is reported as a failed step rather
                // than rethrown.
                Logger.LogError(ex, "[lorawan.downlink] TTN HTTP downlink error for node '{NodeId}'.", node.NodeId);
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "TTN HTTP downlink failed due to a network or server error. Please try again.");
            }
        }

        // MQTT transport
        var host = await ResolveSettingWithGlobalVariablesAsync(LoRaWanShared.S(s, "host", "localhost"), input, ctx, ct) ?? "localhost";
        // The port is not resolved against global variables. An unparseable value falls back to
        // the standard MQTT port 1883, and enabling TLS does not change that default.
        var port = int.TryParse(LoRaWanShared.S(s, "port", "1883"), out var p) ? p : 1883;
        var username = await ResolveSettingWithGlobalVariablesAsync(LoRaWanShared.S(s, "username", ""), input, ctx, ct);
        // For provider "ttn" with no username set, the login is built as applicationId@tenantId;
        // for example, "app1" with the default tenant "ttn" gives "app1@ttn".
        if (string.IsNullOrWhiteSpace(username) && provider == "ttn" && !string.IsNullOrWhiteSpace(applicationId))
            username = $"{applicationId}@{tenantId}";

        // The same apiKey setting serves as the MQTT password.
        var mqttApiKey = await ResolveSettingWithGlobalVariablesAsync(LoRaWanShared.S(s, "apiKey", ""), input, ctx, ct);
        var useTls = LoRaWanShared.S(s, "useTls", "") == "true";

        var topic = LoRaWanShared.BuildDownlinkMqttTopic(provider, applicationId!, tenantId, deviceId ?? "", devEui ?? "");

        var mqttFactory = new MQTTnet.MqttClientFactory();
        using var client = mqttFactory.CreateMqttClient();

        // A fresh GUID in "N" form gives each call its own client id, so parallel downlinks do not
        // take over each other's broker session.
        var optionsBuilder = new MqttClientOptionsBuilder()
            .WithTcpServer(host, port, AddressFamily.Unspecified)
            .WithClientId($"dalsavik-lorawan-{Guid.NewGuid():N}");

        if (useTls)
            optionsBuilder = optionsBuilder.WithTlsOptions(o => o.UseTls(true));

        // Without a username the connection is made with no credentials at all, so the key is not
        // sent.
        if (!string.IsNullOrEmpty(username))
            optionsBuilder = optionsBuilder.WithCredentials(username, mqttApiKey);

        try
        {
            await client.ConnectAsync(optionsBuilder.Build(), ct);

            var message = new MQTTnet.MqttApplicationMessageBuilder()
                .WithTopic(topic)
                .WithPayload(Encoding.UTF8.GetBytes(bodyJson))
                .Build();
            await client.PublishAsync(message, ct);
            // Disconnect uses CancellationToken.None, so a token cancelled right after publishing
            // does not skip it. If connect or publish throws, this call is skipped and the using
            // declaration only disposes the client.
            await client.DisconnectAsync(cancellationToken: CancellationToken.None);

            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new { sent = true, provider, deviceId, devEui, fPort, topic, ts = DateTime.UtcNow });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[lorawan.downlink] MQTT downlink error for node '{NodeId}'.", node.NodeId);
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "MQTT downlink failed due to a connection or broker error. Please verify MQTT settings and try again.");
        }
    }
}
