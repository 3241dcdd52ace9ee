using Microsoft.Extensions.Configuration;
namespace Dalsavik.Api.Services.Zigbee;
public sealed class Zigbee2MqttOptions
{
public bool AutoStart { get; set; }
public string Path { get; set; } = "";
public string DataPath { get; set; } = "";
/// <summary>
/// When null, the Node executable is resolved some other way; an empty string is not treated the
/// same as null here.
/// </summary>
public string? NodePath { get; set; }
/// Listener port for Studio's embedded MQTT broker.
public int MqttPort { get; set; } = 1883;
public int FrontendPort { get; set; } = 8080;
public string MqttBindAddress { get; set; } = "0.0.0.0";
/// <summary>
/// When <c>true</c> and <c>Zigbee2Mqtt:AutoStart</c> is on, listen on <see cref="MqttPort"/> as soon as Zigbee2MQTT
/// autostart runs, even without a Zigbee device / workflow (Swagger, scripts, tests). Default <c>false</c>: broker
/// starts only when demand exists (Zigbee device, Zigbee or MQTT/Z-Wave workflow node, or runtime agent step).
/// </summary>
public bool StartEmbeddedBrokerAtStartup { get; set; }
}
