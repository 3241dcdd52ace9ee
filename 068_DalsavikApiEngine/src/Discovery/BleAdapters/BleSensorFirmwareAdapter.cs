using Dalsavik.Api.Engine.Discovery.BleGattProfiles;

namespace Dalsavik.Api.Engine.Discovery.BleAdapters;

/// <summary>
/// Firmware adapter for generic BLE environmental sensors implementing the Bluetooth SIG
/// Environmental Sensing Service (0x181A).
/// </summary>
public sealed class BleSensorFirmwareAdapter : BleFirmwareAdapterBase
{
    /// <summary>
    /// Each adapter builds its own GATT profile instance, and the adapter and profile share the
    /// ble_sensor id.
    /// </summary>
    public BleSensorFirmwareAdapter() : base(new BleSensorGattProfile()) { }

    /// <summary>
    /// The registry matches this id case-insensitively and requires it to be unique.
    /// </summary>
    public override string AdapterId   => "ble_sensor";
    public override string DisplayName => "BLE Sensor (Environmental)";
    public override string Description =>
        "Bluetooth LE environmental sensor — Bluetooth SIG Environmental Sensing Service (0x181A). " +
        "Supports one-shot temperature read and continuous telemetry subscription. " +
        "BLE service/characteristic UUIDs are hidden from workflow JSON.";
    public override string Icon => "🌡";
}
