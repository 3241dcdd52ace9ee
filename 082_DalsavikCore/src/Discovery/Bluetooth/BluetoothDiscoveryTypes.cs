/*
 * Maps semantic command ids to BLE GATT commands for each profile, and Resolve may return null.
 */
namespace Dalsavik.Core.Discovery.Bluetooth;

public enum BleOperation { Read, Write, Subscribe }
public interface IBleGattProfile
{
    string ProfileId { get; }
    IReadOnlyList<string> SupportedCommands { get; }
    BleGattCommand? Resolve(string semanticCommandId);
}
