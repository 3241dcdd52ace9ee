using Dalsavik.Core.Discovery.Bluetooth;

namespace Dalsavik.Api.Engine.Discovery.BleGattProfiles;

/// <summary>
/// Standard BLE Environmental Sensing Service (Bluetooth SIG 0x181A).
/// Resolves semantic sensor-telemetry commands to the standard Temperature characteristic.
/// </summary>
public sealed class BleSensorGattProfile : IBleGattProfile
{
    // Bluetooth SIG standard 128-bit UUIDs for the Environmental Sensing Service
    private const string EnvSvcUuid  = "0000181a-0000-1000-8000-00805f9b34fb";
    private const string TempChar    = "00002a6e-0000-1000-8000-00805f9b34fb"; // Temperature
    /// <summary>
    /// No command reads humidity: both commands below use the temperature characteristic.
    /// </summary>
    private const string HumidChar   = "00002a6f-0000-1000-8000-00805f9b34fb"; // Humidity

    public string ProfileId => "ble_sensor";

    /// <summary>
    /// telemetry_stream subscribes to notifications, whereas read_sensor makes one read.
    /// </summary>
    public IReadOnlyList<string> SupportedCommands { get; } = ["read_sensor", "telemetry_stream"];

    // ------------------------------------------------------------------ semantic command resolution

    public BleGattCommand? Resolve(string semanticCommandId) =>
        semanticCommandId switch
        {
            "read_sensor"      => new BleGattCommand(BleOperation.Read,      EnvSvcUuid, TempChar,
                                                      ValueHex: null, Encoding: "int16"),
            "telemetry_stream" => new BleGattCommand(BleOperation.Subscribe, EnvSvcUuid, TempChar,
                                                      ValueHex: null, Encoding: "int16"),
            _                  => null,
        };
}
