namespace Dalsavik.Core.Engine;

/// <summary>
/// Default expected heartbeat interval (in seconds) per protocol type.
/// </summary>
public static class HeartbeatDefaults
{
    /// <summary>Default MQTT heartbeat interval in seconds.</summary>
    public const int Mqtt = 15;

    /// <summary>Default HTTP heartbeat interval in seconds.</summary>
    public const int Http = 60;

    /// <summary>Default Serial heartbeat interval in seconds.</summary>
    public const int Serial = 5;

    /// <summary>Default Matter heartbeat interval in seconds.</summary>
    public const int Matter = 150;

    /// <summary>Gets the default expected heartbeat interval for a given protocol type.</summary>
    public static int ForProtocol(string protocolType) => protocolType.ToUpperInvariant() switch
    {
        "MQTT" => Mqtt,
        "HTTP" => Http,
        "SERIAL" => Serial,
        "MATTER" => Matter,
        _ => Http
    };
}
