/*
 * Picks an MQTT host by precedence: a node setting that is not loopback wins. Otherwise the device
 * configuration host is used, and a loopback or blank one is replaced by DefaultBridgeHost when
 * that is set to a non-loopback value.
 */
using System.Collections.Generic;

namespace Dalsavik.Connectors.Infrastructure;

/// <summary>
/// Chooses the broker host for MQTT-capable devices. Environments that already know the
/// shared broker endpoint can seed a fallback for loopback-only node/device settings.
/// </summary>
public static class MqttBrokerHostResolver
{
    public static string? DefaultBridgeHost { get; set; }

    public static string? Resolve(
        IReadOnlyDictionary<string, object?> nodeSettings,
        IReadOnlyDictionary<string, object?> deviceConfiguration,
        string nodeSettingKey = "mqttHost",
        string deviceConfigKey = "host")
    {
        var nodeHost = nodeSettings.GetValueOrDefault(nodeSettingKey)?.ToString();
        if (!IsLocalLoopback(nodeHost))
            return nodeHost;

        if (IsLocalLoopback(DefaultBridgeHost))
        {
            if (!string.IsNullOrWhiteSpace(nodeHost))
                return nodeHost;

            var configHost = deviceConfiguration.GetValueOrDefault(deviceConfigKey)?.ToString();
            return IsLocalLoopback(configHost) ? "localhost" : configHost;
        }

        var bridgedConfigHost = deviceConfiguration.GetValueOrDefault(deviceConfigKey)?.ToString();
        return IsLocalLoopback(bridgedConfigHost) ? DefaultBridgeHost : bridgedConfigHost;
    }

    /// <summary>
    /// Null, empty or whitespace counts as loopback, so a missing value falls through to the next
    /// source.
    /// </summary>
    public static bool IsLocalLoopback(string? host)
        => string.IsNullOrWhiteSpace(host)
           || host.Equals("localhost", System.StringComparison.OrdinalIgnoreCase)
           || host is "127.0.0.1" or "::1";
}
