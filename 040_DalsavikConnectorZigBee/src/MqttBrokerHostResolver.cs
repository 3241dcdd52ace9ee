using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.ZigBee;

/// <summary>
/// Chooses the broker host from node settings, device configuration and a process-wide default.
/// </summary>
public static class MqttBrokerHostResolver
{
    /// <summary>
    /// Default broker host; null or loopback when no such broker is available.
    /// </summary>
    public static string? DefaultBridgeHost { get; set; }

    /// <summary>
    /// Resolves the effective MQTT broker host:
    /// 1. Non-loopback value in the node's <c>nodeSettingKey</c> setting.
    /// 2. When <see cref="DefaultBridgeHost"/> is null or loopback: a non-empty node setting,
    ///    else a non-loopback value in the device's <c>deviceConfigKey</c> field, else "localhost".
    /// 3. Otherwise: a non-loopback value in the device's <c>deviceConfigKey</c> field,
    ///    else <see cref="DefaultBridgeHost"/>.
    /// </summary>
    public static string Resolve(
        IReadOnlyDictionary<string, object> nodeSettings,
        IReadOnlyDictionary<string, object> deviceConfiguration,
        string nodeSettingKey  = "mqttHost",
        string deviceConfigKey = "host")
    {
        // Values are turned into strings with ToString, so non-string settings compare by their
        // text form.
        var nodeHost = nodeSettings.GetValueOrDefault(nodeSettingKey)?.ToString();

        // 1. Respect an explicit non-loopback node setting unconditionally.
        if (!IsLocalLoopback(nodeHost))
            return nodeHost!;

        // From this point the node setting is null or loopback.

        if (IsLocalLoopback(DefaultBridgeHost))
        {
            if (!string.IsNullOrWhiteSpace(nodeHost))
                return nodeHost!;

            var fallbackDeviceHost = deviceConfiguration.GetValueOrDefault(deviceConfigKey)?.ToString();
            if (!IsLocalLoopback(fallbackDeviceHost))
                return fallbackDeviceHost!;
        }
        else
        {
            var deviceHost = deviceConfiguration.GetValueOrDefault(deviceConfigKey)?.ToString();
            if (!IsLocalLoopback(deviceHost))
                return deviceHost!;

            // Reached only when DefaultBridgeHost is non-loopback, so it is never null here.
            return DefaultBridgeHost!;
        }

        return "localhost";
    }

    public static bool IsLocalLoopback(string? host) =>
        string.IsNullOrWhiteSpace(host) ||
        host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
        host == "127.0.0.1" ||
        host == "::1";
}
