/*
 * Holds MQTT ingress listener state for status reporting: plain settable configuration values plus
 * a connected flag and its timestamp and last error, which change only through SetMqttConnected.
 */
using Dalsavik.Core.Events;

namespace Dalsavik.Runtime.Events;

/// <summary>Live ingress listener status (MQTT).</summary>
public sealed class RuntimeIngressStatus
{
    /// <summary>
    /// Holds 1 when connected and 0 otherwise, and is read and written through Interlocked.
    /// </summary>
    private int _mqttConnected;

    public bool MqttIngressEnabled { get; set; }

    public string? MqttHost { get; set; }

    public int MqttPort { get; set; }

    public bool MqttConnected => Interlocked.CompareExchange(ref _mqttConnected, 0, 0) == 1;

    public DateTime? MqttConnectedSinceUtc { get; private set; }

    public string? MqttLastError { get; private set; }

    /// <summary>
    /// Connecting stamps the current UTC time and clears the error. Disconnecting clears the
    /// timestamp and stores the given error, which may be null.
    /// </summary>
    public void SetMqttConnected(bool connected, string? error = null)
    {
        Interlocked.Exchange(ref _mqttConnected, connected ? 1 : 0);
        MqttConnectedSinceUtc = connected ? DateTime.UtcNow : null;
        MqttLastError = connected ? null : error;
    }

    public IReadOnlyList<string> MqttTopics { get; set; } = Array.Empty<string>();
}
