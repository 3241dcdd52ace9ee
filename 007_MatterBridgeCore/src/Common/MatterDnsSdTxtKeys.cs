/*
 * Short string keys for the entries of DNS-SD TXT records. Each constant is the literal key text,
 * so a lookup matches only that exact string, for example "DT" rather than "D".
 */
namespace MatterBridge.Core.Common;

public static class MatterDnsSdTxtKeys
{
    public const string ThreadSupported = "T";
    public const string LongDiscriminator = "D";
    public const string VendorId = "V";
    public const string ProductId = "P";
    public const string DeviceType = "DT";
    public const string CommissioningMode = "CM";
    public const string PairingHint = "PH";
    public const string PairingInstruction = "PI";
    public const string RotatingDeviceId = "R";
    public const string SessionIdleInterval = "SII";
    public const string SessionActiveInterval = "SAI";
}
