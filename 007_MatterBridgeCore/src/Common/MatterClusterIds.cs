/*
 * Named uint cluster identifier constants, so callers use names rather than bare numbers.
 */
namespace MatterBridge.Core.Common;

public static class MatterClusterIds
{
    public const uint OnOff = 0x0006;
    public const uint Identify = 0x0003;
    public const uint BasicInformation = 0x0028;
    public const uint NetworkCommissioning = 0x0031;
}
