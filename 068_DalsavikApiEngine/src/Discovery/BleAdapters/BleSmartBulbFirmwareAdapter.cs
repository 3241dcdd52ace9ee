/*
 * Binds the smart-bulb GATT profile to the shared BLE adapter logic and supplies the id, name,
 * description and icon shown for it. Command resolution is done entirely by the base class.
 */
using Dalsavik.Api.Engine.Discovery.BleGattProfiles;

namespace Dalsavik.Api.Engine.Discovery.BleAdapters;

/// <summary>
/// Firmware adapter for BLE smart bulbs using the generic 0xFFE0/0xFFE1 GATT convention.
/// </summary>
public sealed class BleSmartBulbFirmwareAdapter : BleFirmwareAdapterBase
{
    public BleSmartBulbFirmwareAdapter() : base(new BleSmartBulbGattProfile()) { }

    /// <summary>
    /// Registry lookups by this id ignore case.
    /// </summary>
    public override string AdapterId   => "ble_smart_bulb";
    public override string DisplayName => "BLE Smart Bulb";
    public override string Description =>
        "Bluetooth LE smart light bulb — generic GATT light profile (0xFFE0 / 0xFFE1). " +
        "Supports on/off, toggle, brightness control, and state read. " +
        "BLE service/characteristic UUIDs are hidden from workflow JSON.";
    public override string Icon => "💡";
}
