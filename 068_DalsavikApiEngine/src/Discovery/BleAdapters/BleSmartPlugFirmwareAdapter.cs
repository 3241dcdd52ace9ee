using Dalsavik.Api.Engine.Discovery.BleGattProfiles;

namespace Dalsavik.Api.Engine.Discovery.BleAdapters;

/// <summary>
/// Firmware adapter for BLE smart plugs / power outlets.
///
/// Uses the <see cref="BleSmartPlugGattProfile"/> generic relay-control GATT profile (0xFFF0 / 0xFFF1).
///
/// BLE service and characteristic UUIDs are hidden from workflow JSON.
/// </summary>
public sealed class BleSmartPlugFirmwareAdapter : BleFirmwareAdapterBase
{
    /// <summary>
    /// The GATT profile instance passed to the base decides which service and characteristics every
    /// command of this adapter uses.
    /// </summary>
    public BleSmartPlugFirmwareAdapter()
        : base(new BleSmartPlugGattProfile())
    { }

    /// <summary>
    /// Stable identifier for this adapter; changing it would break any stored selection that refers
    /// to "ble_smart_plug".
    /// </summary>
    public override string AdapterId => "ble_smart_plug";
    public override string DisplayName => "BLE Smart Plug";
    public override string Description =>
        "Bluetooth LE smart plug / power outlet — generic GATT relay profile (0xFFF0 / 0xFFF1). " +
        "Supports on/off, toggle, state read, and energy monitoring (float32 Watts). " +
        "BLE service/characteristic UUIDs are hidden from workflow JSON.";
    public override string Icon => "🔌";
}
