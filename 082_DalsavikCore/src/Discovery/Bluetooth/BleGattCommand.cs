/*
 * Record for one BLE operation on a service characteristic; Encoding defaults to hex.
 */
using System.Text;

namespace Dalsavik.Core.Discovery.Bluetooth
{
    public sealed record BleGattCommand(
    BleOperation Operation,
    string ServiceUuid,
    string CharacteristicUuid,
    string ValueHex,
    string Encoding = "hex");
}
