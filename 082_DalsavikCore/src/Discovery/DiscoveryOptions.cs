namespace Dalsavik.Core.Discovery;

/// <summary>
/// Options for device discovery.
/// </summary>
public sealed class DiscoveryOptions
{
    /// <summary>
    /// Protocols to discover.
    /// E.g. ["http", "mqtt"] or leave empty for all protocols.
    /// </summary>
    public List<string> Protocols { get; set; } = new();

    /// <summary>
    /// HTTP subnet to scan (e.g. "192.168.1.0/24").
    /// Required if "http" is in Protocols; ignored otherwise.
    /// </summary>
    public string? HttpSubnet { get; set; }

    /// <summary>
    /// Port to scan for HTTP devices.
    /// Default: 80.
    /// </summary>
    public int HttpPort { get; set; } = 80;

    /// <summary>
    /// MQTT broker to subscribe to for discovery.
    /// Required if "mqtt" is in Protocols; ignored otherwise.
    /// </summary>
    public string? MqttBroker { get; set; }

    /// <summary>
    /// MQTT broker port.
    /// Default: 1883.
    /// </summary>
    public int MqttPort { get; set; } = 1883;

    /// <summary>
    /// Timeout in seconds for the entire discovery operation.
    /// Default: 30.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// Extra protocol-specific options (key=value pairs).
    /// </summary>
    public Dictionary<string, string> ExtraOptions { get; set; } = new();
}
