/*
 * Translates between TTN v3 and ChirpStack LoRaWAN message formats so the connector can work with
 * either provider. Topic and URL builders give the MQTT uplink subscription, the per-device
 * downlink topics and the TTN HTTP downlink address. DetectProvider picks a format from a JSON
 * body, ParseUplink sends it to the matching parser, and that parser fills a provider-neutral
 * LoRaWanUplink, which UplinkToOutput turns into an output object. For downlinks, EncodePayload
 * converts the payload to base64 and BuildDownlinkJson wraps it in the body shape each provider
 * expects. Every member is static and works only on its arguments.
 */
using System.Text.Json;

namespace Dalsavik.Connector.LoRaWan;

internal static class LoRaWanShared
{
    internal const string ProviderTtn = "ttn";
    internal const string ProviderChirpStack = "chirpstack";

    /// <summary>
    /// Returns the value's ToString, or the fallback when the key is missing or its value is null.
    /// </summary>
    internal static string S(Dictionary<string, object> settings, string key, string fallback = "")
        => settings.GetValueOrDefault(key)?.ToString() ?? fallback;

    internal static string BuildUplinkTopic(string provider, string? applicationId, string? tenantId, string? customTopic)
    {
        // A non-blank custom topic replaces the built one and is trimmed.
        if (!string.IsNullOrWhiteSpace(customTopic))
            return customTopic.Trim();

        // Any provider string other than "chirpstack" gets the TTN form. The "+" is the MQTT
        // single-level wildcard that matches every device: applicationId "app1" with tenantId "t1"
        // gives "v3/app1@t1/devices/+/up". Null ids interpolate as empty text.
        return provider == ProviderChirpStack
            ? $"application/{applicationId}/device/+/event/up"
            : $"v3/{applicationId}@{tenantId}/devices/+/up";
    }

    /// <summary>
    /// ChirpStack addresses the device by its DevEUI, while TTN uses the device id.
    /// </summary>
    internal static string BuildDownlinkMqttTopic(string provider, string? applicationId, string? tenantId, string deviceId, string devEui)
        => provider == ProviderChirpStack
            ? $"application/{applicationId}/device/{devEui}/command/down"
            : $"v3/{applicationId}@{tenantId}/devices/{deviceId}/down/push";

    internal static string BuildTtnHttpDownlinkUrl(string clusterHost, string applicationId, string deviceId)
    {
        var host = clusterHost.Trim().TrimEnd('/');
        if (!host.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            host = $"https://{host}";
        return $"{host}/api/v3/as/applications/{applicationId}/devices/{deviceId}/down/push";
    }

    internal static string DetectProvider(JsonElement root)
    {
        // TTN markers are checked first, so a body with both sets of keys counts as TTN. A body
        // with neither also defaults to TTN.
        if (root.TryGetProperty("end_device_ids", out _) || root.TryGetProperty("uplink_message", out _))
            return ProviderTtn;
        if (root.TryGetProperty("deviceInfo", out _) || root.TryGetProperty("rxInfo", out _))
            return ProviderChirpStack;
        return ProviderTtn;
    }

    internal static LoRaWanUplink? ParseUplink(string provider, JsonElement root)
        => provider == ProviderChirpStack ? ParseChirpStack(root) : ParseTtn(root);

    internal static LoRaWanUplink? ParseTtn(JsonElement root)
    {
        // When end_device_ids is absent, ids stays a default element of kind Undefined.
        // TryGetProperty throws on a non-object element, so the next two lookups check ValueKind
        // first.
        var devEui = root.TryGetProperty("end_device_ids", out var ids) && ids.TryGetProperty("dev_eui", out var eui)
            ? eui.GetString() ?? ""
            : "";
        var deviceId = ids.ValueKind != JsonValueKind.Undefined && ids.TryGetProperty("device_id", out var did)
            ? did.GetString() ?? ""
            : "";
        var applicationId = ids.ValueKind != JsonValueKind.Undefined && ids.TryGetProperty("application_ids", out var appIds) && appIds.TryGetProperty("application_id", out var aid)
            ? aid.GetString() ?? ""
            : "";

        var receivedAt = root.TryGetProperty("received_at", out var ra) ? ra.GetString() : null;
        int? fPort = null;
        string? frmPayload = null;
        JsonElement? decoded = null;
        double? rssi = null, snr = null;
        string? frequency = null;

        if (root.TryGetProperty("uplink_message", out var up))
        {
            if (up.TryGetProperty("f_port", out var fp) && fp.TryGetInt32(out var p))
                fPort = p;
            if (up.TryGetProperty("frm_payload", out var fr))
                frmPayload = fr.GetString();
            // Clone detaches the element from its JsonDocument, so the decoded payload stays
            // usable after that document is disposed.
            if (up.TryGetProperty("decoded_payload", out var dp) && dp.ValueKind != JsonValueKind.Null)
                decoded = dp.Clone();

            if (up.TryGetProperty("rx_metadata", out var rx) && rx.ValueKind == JsonValueKind.Array)
            {
                // The first value that parses wins for each metric, so RSSI and SNR can come from
                // different gateways. For example, [{rssi:-110},{rssi:-95,snr:7}] gives rssi -110
                // and snr 7.
                foreach (var item in rx.EnumerateArray())
                {
                    if (item.TryGetProperty("rssi", out var r) && r.TryGetDouble(out var rv))
                        rssi ??= rv;
                    if (item.TryGetProperty("snr", out var s) && s.TryGetDouble(out var sv))
                        snr ??= sv;
                }
            }

            // TTN frequency is read as a JSON string.
            if (up.TryGetProperty("settings", out var settings) && settings.TryGetProperty("frequency", out var freq))
                frequency = freq.GetString();
        }

        return new LoRaWanUplink
        {
            Provider = ProviderTtn,
            DevEui = devEui,
            DeviceId = deviceId,
            ApplicationId = applicationId,
            FPort = fPort,
            FrmPayload = frmPayload,
            DecodedPayload = decoded,
            Rssi = rssi,
            Snr = snr,
            Frequency = frequency,
            ReceivedAt = receivedAt
        };
    }

    internal static LoRaWanUplink? ParseChirpStack(JsonElement root)
    {
        string devEui = "";
        string deviceId = "";
        string applicationId = "";

        if (root.TryGetProperty("deviceInfo", out var info))
        {
            if (info.TryGetProperty("devEui", out var eui))
                devEui = eui.GetString() ?? "";
            if (info.TryGetProperty("deviceName", out var name))
                deviceId = name.GetString() ?? "";
            if (info.TryGetProperty("applicationId", out var app))
                applicationId = app.GetString() ?? "";
        }

        int? fPort = null;
        if (root.TryGetProperty("fPort", out var fp) && fp.TryGetInt32(out var p))
            fPort = p;

        // ChirpStack's "data" field becomes FrmPayload as the raw string, with no decoding.
        var frmPayload = root.TryGetProperty("data", out var data) ? data.GetString() : null;
        JsonElement? decoded = null;
        if (root.TryGetProperty("object", out var obj) && obj.ValueKind != JsonValueKind.Null)
            decoded = obj.Clone();

        double? rssi = null, snr = null;
        if (root.TryGetProperty("rxInfo", out var rx) && rx.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in rx.EnumerateArray())
            {
                if (item.TryGetProperty("rssi", out var r) && r.TryGetDouble(out var rv))
                    rssi ??= rv;
                if (item.TryGetProperty("snr", out var s) && s.TryGetDouble(out var sv))
                    snr ??= sv;
            }
        }

        string? frequency = null;
        if (root.TryGetProperty("txInfo", out var tx) && tx.TryGetProperty("frequency", out var freq))
            frequency = freq.ValueKind == JsonValueKind.Number ? freq.GetInt64().ToString() : freq.GetString();

        return new LoRaWanUplink
        {
            Provider = ProviderChirpStack,
            DevEui = devEui,
            DeviceId = deviceId,
            ApplicationId = applicationId,
            FPort = fPort,
            FrmPayload = frmPayload,
            DecodedPayload = decoded,
            Rssi = rssi,
            Snr = snr,
            Frequency = frequency,
            ReceivedAt = DateTime.UtcNow.ToString("O")
        };
    }

    /// <summary>
    /// A blank payload yields an empty string. Encoding names are matched case-sensitively, and any
    /// other value, such as "HEX" or "base64", treats the payload as already base64 and only trims
    /// it. For example, hex "01 0A" becomes bytes 01 0A and then "AQo=".
    /// </summary>
    internal static string EncodePayload(string payload, string encoding)
    {
        if (string.IsNullOrWhiteSpace(payload))
            return string.Empty;

        return encoding switch
        {
            "hex" => Convert.ToBase64String(HexToBytes(payload)),
            "utf8" => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(payload)),
            _ => payload.Trim()
        };
    }

    internal static byte[] HexToBytes(string hex)
    {
        // Spaces and dashes are removed, so "01-0A" and "01 0A" give the same bytes. Any other
        // character reaches Convert.ToByte, which throws FormatException on non-hex text.
        var clean = hex.Replace(" ", "").Replace("-", "");
        if (clean.Length % 2 != 0)
            throw new FormatException("Hex payload must have an even number of characters.");

        var bytes = new byte[clean.Length / 2];
        for (var i = 0; i < bytes.Length; i++)
            bytes[i] = Convert.ToByte(clean.Substring(i * 2, 2), 16);
        return bytes;
    }

    /// <summary>
    /// ChirpStack gets a flat {confirmed, fPort, data} object. TTN gets a downlinks array holding
    /// one entry with snake_case names and NORMAL priority. Property names come straight from the
    /// anonymous members.
    /// </summary>
    internal static string BuildDownlinkJson(string provider, int fPort, string payloadBase64, bool confirmed)
    {
        if (provider == ProviderChirpStack)
        {
            return JsonSerializer.Serialize(new
            {
                confirmed,
                fPort,
                data = payloadBase64
            });
        }

        return JsonSerializer.Serialize(new
        {
            downlinks = new[]
            {
                new { f_port = fPort, frm_payload = payloadBase64, priority = "NORMAL", confirmed }
            }
        });
    }

    internal static object UplinkToOutput(LoRaWanUplink uplink)
        => new
        {
            success = true,
            provider = uplink.Provider,
            devEui = uplink.DevEui,
            deviceId = uplink.DeviceId,
            applicationId = uplink.ApplicationId,
            fPort = uplink.FPort,
            frmPayload = uplink.FrmPayload,
            decodedPayload = uplink.DecodedPayload,
            rssi = uplink.Rssi,
            snr = uplink.Snr,
            frequency = uplink.Frequency,
            receivedAt = uplink.ReceivedAt
        };
}

/// <summary>
/// Provider-neutral uplink produced by both parsers. The string ids default to empty, so only the
/// nullable members mark missing data.
/// </summary>
internal sealed class LoRaWanUplink
{
    public string Provider { get; init; } = LoRaWanShared.ProviderTtn;
    public string DevEui { get; init; } = "";
    public string DeviceId { get; init; } = "";
    public string ApplicationId { get; init; } = "";
    public int? FPort { get; init; }
    public string? FrmPayload { get; init; }
    public JsonElement? DecodedPayload { get; init; }
    public double? Rssi { get; init; }
    public double? Snr { get; init; }
    public string? Frequency { get; init; }
    public string? ReceivedAt { get; init; }
}
