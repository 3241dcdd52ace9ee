using CanBusBridge.Core.Validation;

namespace CanBusBridge.Protocol.Frames;

/// <summary>String &lt;-&gt; low-level code conversions for CAN IDs and data payloads, shared by all codecs.</summary>
public static class CanFrameFormatter
{
    /// <summary>Format <paramref name="id"/> as e.g. <c>0x123</c> (standard) or <c>0x00001FFF</c> (extended).</summary>
    public static string FormatIdHex(uint id, bool isExtended)
        => isExtended ? $"0x{id:X8}" : $"0x{id:X3}";

    /// <summary>Uppercase hex digits for the provided bytes, e.g. <c>"02C20A0D"</c>.</summary>
    public static string FormatDataHex(ReadOnlySpan<byte> data)
        => Convert.ToHexString(data);

    /// <summary>Build a <see cref="RawCanFrame"/> from an ID and a hex-encoded data payload.</summary>
    public static RawCanFrame Parse(uint id, string dataHex, bool isExtended = false, bool isRemote = false, bool isCanFd = false)
    {
        // Payload limit follows the frame kind: 64 bytes for CAN FD, 8 for classic. The payload is
        // parsed before the ID is checked, so a bad payload is reported first.
        var data = CanBusGuard.ParseDataHex(dataHex, isCanFd ? 64 : 8);
        // Range depends on format: standard IDs are 11-bit, extended 29-bit.
        CanBusGuard.ValidCanId(id, isExtended);
        return new RawCanFrame
        {
            Id = id,
            Data = data,
            IsExtended = isExtended,
            IsRemote = isRemote,
            IsCanFd = isCanFd,
        };
    }
}
