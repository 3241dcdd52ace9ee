// Stands in for the InTheHand.Bluetooth NuGet package (not served here), for the BLE discovery
// probe (093). This machine has no Bluetooth adapter, so the adapter reports itself unavailable,
// a scan request fails and no device is paired.
namespace InTheHand.Bluetooth;

public sealed class BluetoothDevice
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
}

public sealed class BluetoothAdvertisingEvent : EventArgs
{
    public BluetoothDevice? Device { get; init; }
    public string? Name { get; init; }
    public short Rssi { get; init; }
    public Guid[] Uuids { get; init; } = [];
}

public sealed class BluetoothLEScanOptions
{
    public bool AcceptAllAdvertisements { get; set; }
    public bool KeepRepeatedDevices { get; set; }
}

public sealed class BluetoothLEScan
{
    public bool Active { get; private set; } = true;
    public void Stop() => Active = false;
}

public static class Bluetooth
{
    public static event EventHandler<BluetoothAdvertisingEvent>? AdvertisementReceived
    {
        add { }
        remove { }
    }

    public static Task<bool> GetAvailabilityAsync() => Task.FromResult(false);

    public static Task<BluetoothLEScan> RequestLEScanAsync(BluetoothLEScanOptions? options = null)
        => Task.FromException<BluetoothLEScan>(new PlatformNotSupportedException("No Bluetooth adapter is available."));

    public static Task<IReadOnlyCollection<BluetoothDevice>> GetPairedDevicesAsync()
        => Task.FromResult<IReadOnlyCollection<BluetoothDevice>>(Array.Empty<BluetoothDevice>());
}
