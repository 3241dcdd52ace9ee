/*
 * Maps five semantic plug commands onto one vendor service and returns null for any other id.
 * Switching and state reads go to one characteristic with one-byte hex payloads. energy_monitor
 * reads a second characteristic with float encoding.
 */
using Dalsavik.Core.Discovery.Bluetooth;

namespace Dalsavik.Api.Engine.Discovery.BleGattProfiles;

/// <summary>
/// Generic BLE smart-plug GATT profile using a 0xFFF0 service.
/// </summary>
public sealed class BleSmartPlugGattProfile : IBleGattProfile
{
    private const string SvcUuid    = "0000fff0-0000-1000-8000-00805f9b34fb";
    private const string SwitchChar = "0000fff1-0000-1000-8000-00805f9b34fb";
    /// <summary>
    /// Read only by energy_monitor, the only command in this profile with float encoding.
    /// </summary>
    private const string EnergyChar = "0000fff2-0000-1000-8000-00805f9b34fb";

    public string ProfileId => "ble_smart_plug";

    /// <summary>
    /// Keep this list in step with Resolve, or an id listed here without a case there would be
    /// advertised yet resolve to null.
    /// </summary>
    public IReadOnlyList<string> SupportedCommands { get; } =
        ["switch_on", "switch_off", "toggle", "read_sensor", "energy_monitor"];

    // ------------------------------------------------------------------ semantic command resolution

    public BleGattCommand? Resolve(string semanticCommandId) =>
        semanticCommandId switch
        {
            "switch_on"      => new BleGattCommand(BleOperation.Write, SvcUuid, SwitchChar, "01", "hex"),
            "switch_off"     => new BleGattCommand(BleOperation.Write, SvcUuid, SwitchChar, "00", "hex"),
            "toggle"         => new BleGattCommand(BleOperation.Write, SvcUuid, SwitchChar, "02", "hex"),
            "read_sensor"    => new BleGattCommand(BleOperation.Read,  SvcUuid, SwitchChar, null, "hex"),
            "energy_monitor" => new BleGattCommand(BleOperation.Read,  SvcUuid, EnergyChar, null, "float"),
            _                => null,
        };
}
