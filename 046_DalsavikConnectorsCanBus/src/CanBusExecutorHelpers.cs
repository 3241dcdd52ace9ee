using System.Globalization;
using System.Text.Json;
using CanBusBridge.Core.Models;
using CanBusBridge.Core.Models.Workflow;
using CanBusBridge.Integration;
using CanBusBridge.Transport.Abstractions;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connectors.CanBus;

/// <summary>
/// Setting parsing and output shaping shared by the CAN executors and the messageReceived
/// trigger. Node settings win over the device configuration.
/// </summary>
internal static class CanBusExecutorHelpers
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public static string? GetString(NodeInstance node, DeviceInstance device, string key)
    {
        var value = node.Settings.GetValueOrDefault(key)?.ToString();
        if (string.IsNullOrWhiteSpace(value))
            value = device.Configuration.GetValueOrDefault(key)?.ToString();
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    public static string RequireString(NodeInstance node, DeviceInstance device, string key)
        => GetString(node, device, key) ?? throw new ArgumentException($"Setting '{key}' is required.");

    public static bool GetBool(NodeInstance node, DeviceInstance device, string key, bool fallback)
        => bool.TryParse(GetString(node, device, key), out var b) ? b : fallback;

    public static int GetInt(NodeInstance node, DeviceInstance device, string key, int fallback)
        => int.TryParse(GetString(node, device, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : fallback;

    /// <summary>"0x1A0" is hexadecimal, anything else decimal.</summary>
    public static uint ParseCanId(string raw)
    {
        raw = raw.Trim();
        return raw.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? uint.Parse(raw[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture)
            : uint.Parse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture);
    }

    /// <summary>JSON text (or an already-parsed value) into <typeparamref name="T"/>; null when absent.</summary>
    public static T? GetJson<T>(NodeInstance node, DeviceInstance device, string key) where T : class
    {
        var raw = node.Settings.GetValueOrDefault(key) ?? device.Configuration.GetValueOrDefault(key);
        if (raw is JsonElement { ValueKind: JsonValueKind.String } element)
            raw = element.GetString();
        if (raw is null || raw is string s && string.IsNullOrWhiteSpace(s))
            return null;
        return raw is string text
            ? JsonSerializer.Deserialize<T>(text, Json)
            : JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(raw), Json);
    }

    public static IReadOnlyList<CanBusIdFilter>? GetIdFilters(NodeInstance node, DeviceInstance device)
        => GetJson<List<IdFilterSetting>>(node, device, "idFilters")?
            .Select(f => new CanBusIdFilter { Id = ParseCanId(f.Id.ToString()), Mask = f.Mask ?? (f.IsExtended ? 0x1FFFFFFFu : 0x7FFu), IsExtended = f.IsExtended })
            .ToArray();

    /// <summary>Simulation when the node asks for it, when the host registered it (CanBus:ForceSimulation), or off Linux.</summary>
    public static CanBusBridgeComponents CreateComponents(NodeInstance node, DeviceInstance device, CanBusTransportOptions? hostOptions)
        => new(new CanBusTransportOptions
        {
            ForceSimulation = GetBool(node, device, "forceSimulation", false) || hostOptions?.ForceSimulation == true || !OperatingSystem.IsLinux(),
        });

    public static CanBusListenRequest BuildListenRequest(NodeInstance node, DeviceInstance device)
        => new()
        {
            InterfaceName = RequireString(node, device, "interface"),
            IdFilters = GetIdFilters(node, device),
            AcceptExtendedIds = GetBool(node, device, "acceptExtendedIds", true),
            AcceptRemoteFrames = GetBool(node, device, "acceptRemoteFrames", false),
            UseCanFd = GetBool(node, device, "useCanFd", false),
            ReceiveBufferSize = GetInt(node, device, "receiveBufferSize", 4096),
            ReceiveQueueCapacity = GetInt(node, device, "receiveQueueCapacity", 1024),
            ReconnectDelay = TimeSpan.FromMilliseconds(GetInt(node, device, "reconnectDelayMs", 1000)),
            MaxReconnectDelay = TimeSpan.FromMilliseconds(GetInt(node, device, "maxReconnectDelayMs", 30000)),
        };

    public static object ToOutput(CanBusMessage message) => new
    {
        id = message.Id,
        idHex = message.IdHex,
        dataHex = message.DataHex,
        length = message.Length,
        timestamp = message.Timestamp.ToString("O", CultureInfo.InvariantCulture),
        isExtended = message.IsExtended,
        isRemote = message.IsRemote,
        interfaceName = message.InterfaceName,
    };

    /// <summary>One entry of the idFilters JSON array: {"id": "0x180" | 384, "mask": 2047, "isExtended": false}.</summary>
    private sealed class IdFilterSetting
    {
        public JsonElement Id { get; set; }
        public uint? Mask { get; set; }
        public bool IsExtended { get; set; }
    }
}
