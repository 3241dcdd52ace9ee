using Dalsavik.Api.Engine.Discovery.BleGattProfiles;

namespace Dalsavik.Api.Engine.Discovery.BleAdapters;

/// <summary>
/// Fallback firmware adapter for any BLE device whose firmware is not positively identified.
/// Only exposes safe read-only commands using public Bluetooth SIG GATT services.
///
/// BLE service/characteristic UUIDs are hidden from workflow JSON.
/// </summary>
public sealed class GenericBleFirmwareAdapter : BleFirmwareAdapterBase
{
    /// <summary>
    /// Binds the fallback to the generic profile, so the commands offered stay those of that
    /// profile rather than any vendor relay profile.
    /// </summary>
    public GenericBleFirmwareAdapter()
        : base(new GenericBleGattProfile())
    { }

    /// <summary>
    /// Stable identifier; the description below tells users to switch to a specific BLE adapter
    /// once the device type is known.
    /// </summary>
    public override string AdapterId => "ble_generic";
    public override string DisplayName => "BLE (Generic / Unknown)";
    public override string Description =>
        "Bluetooth LE device with unknown firmware. " +
        "Only safe read-only commands are available (Battery Level, BT SIG 0x180F). " +
        "Select a specific BLE adapter (BLE Smart Bulb, BLE Smart Plug, BLE Sensor) " +
        "once the device type is confirmed for full control.";
    public override string Icon => "📶";
}
