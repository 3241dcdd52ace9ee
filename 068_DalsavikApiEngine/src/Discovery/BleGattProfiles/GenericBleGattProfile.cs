using Dalsavik.Core.Discovery.Bluetooth;

namespace Dalsavik.Api.Engine.Discovery.BleGattProfiles;

/// <summary>
/// Fallback adapter for unrecognized BLE peripherals.
/// Reads the level from the standard Battery Service.
/// </summary>
public sealed class GenericBleGattProfile : IBleGattProfile
{
    private const string BatterySvcUuid = "0000180f-0000-1000-8000-00805f9b34fb";
    private const string BatteryChar    = "00002a19-0000-1000-8000-00805f9b34fb";

    /// <summary>
    /// This must match the adapter ids used to pick a GATT profile.
    /// </summary>
    public string ProfileId => "ble_generic";

    /// <summary>
    /// Only commands in this list should be offered. Resolve returns null for any other command.
    /// </summary>
    public IReadOnlyList<string> SupportedCommands { get; } = ["read_sensor"];

    // ------------------------------------------------------------------ semantic command resolution

    public BleGattCommand? Resolve(string semanticCommandId) =>
        semanticCommandId switch
        {
            // Standard Battery Service (0x180F): reads battery level.
            "read_sensor" => new BleGattCommand(BleOperation.Read, BatterySvcUuid, BatteryChar, null,
                                                "uint8"),
            _ => null,
        };
}
