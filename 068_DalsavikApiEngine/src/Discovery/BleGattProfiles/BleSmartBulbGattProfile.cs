/*
 * Maps five semantic bulb commands to reads or writes on one vendor service and returns null for
 * any other id. The power commands share one characteristic and differ only in their one-byte hex
 * payload, while brightness uses a separate characteristic.
 */
using Dalsavik.Core.Discovery.Bluetooth;

namespace Dalsavik.Api.Engine.Discovery.BleGattProfiles;

/// <summary>
/// Generic BLE smart-bulb GATT profile using the 0xFFE0/0xFFE1 convention.
/// </summary>
public sealed class BleSmartBulbGattProfile : IBleGattProfile
{
    private const string SvcUuid      = "0000ffe0-0000-1000-8000-00805f9b34fb";
    private const string PowerChar    = "0000ffe1-0000-1000-8000-00805f9b34fb";
    /// <summary>
    /// Used only by set_brightness, whose payload is fixed in Resolve rather than taken from the
    /// caller.
    /// </summary>
    private const string DimChar      = "0000ffe2-0000-1000-8000-00805f9b34fb";

    public string ProfileId => "ble_smart_bulb";

    /// <summary>
    /// Must match the ids handled in Resolve, because the adapter reports this list as its
    /// supported commands.
    /// </summary>
    public IReadOnlyList<string> SupportedCommands { get; } =
        ["switch_on", "switch_off", "toggle", "set_brightness", "read_sensor"];

    // ------------------------------------------------------------------ semantic command resolution

    public BleGattCommand? Resolve(string semanticCommandId) =>
        semanticCommandId switch
        {
            "switch_on"      => new BleGattCommand(BleOperation.Write, SvcUuid, PowerChar, "01", "hex"),
            "switch_off"     => new BleGattCommand(BleOperation.Write, SvcUuid, PowerChar, "00", "hex"),
            "toggle"         => new BleGattCommand(BleOperation.Write, SvcUuid, PowerChar, "02", "hex"),
            "set_brightness" => new BleGattCommand(BleOperation.Write, SvcUuid, DimChar,   "80", "hex"),
            "read_sensor"    => new BleGattCommand(BleOperation.Read,  SvcUuid, PowerChar, null, "hex"),
            _                => null,
        };
}
