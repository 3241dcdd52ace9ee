using System.Buffers.Binary;
using System.Net;
using MatterBridge.Core.Common;
using MatterBridge.Core.Models.Thread;

namespace MatterBridge.Discovery.Thread;

/// <summary>
/// Parses MeshCoP operational dataset TLVs (type, 1-byte length, value).
/// </summary>
public sealed class ThreadOperationalDatasetParser : IThreadOperationalDatasetParser
{
    public bool TryParseActive(ReadOnlySpan<byte> operationalDatasetTlv, out ThreadOperationalDataset dataset)
        => TryParse(operationalDatasetTlv, true, out dataset);

    public bool TryParsePending(ReadOnlySpan<byte> operationalDatasetTlv, out ThreadOperationalDataset dataset)
        => TryParse(operationalDatasetTlv, false, out dataset);

    private static bool TryParse(ReadOnlySpan<byte> tlvs, bool isActive, out ThreadOperationalDataset dataset)
    {
        dataset = null!;
        var raw = new Dictionary<byte, ReadOnlyMemory<byte>>();
        int offset = 0;
        while (offset < tlvs.Length)
        {
            // A TLV needs a 2-byte header, and its declared value must fit in the input; one
            // truncated TLV fails the whole parse.
            if (offset + 2 > tlvs.Length || offset + 2 + tlvs[offset + 1] > tlvs.Length)
            {
                return false;
            }

            // The value is copied to an array because the span cannot be stored. If a type
            // repeats, the last value wins.
            raw[tlvs[offset]] = tlvs.Slice(offset + 2, tlvs[offset + 1]).ToArray();
            offset += 2 + tlvs[offset + 1];
        }

        // Empty input yields no TLVs and fails.
        if (raw.Count == 0)
        {
            return false;
        }

        ReadOnlySpan<byte> Get(byte type) => raw.TryGetValue(type, out var v) ? v.Span : ReadOnlySpan<byte>.Empty;

        var channel = Get(ThreadMeshCopTlvTypes.Channel);
        var panId = Get(ThreadMeshCopTlvTypes.PanId);
        var xpan = Get(ThreadMeshCopTlvTypes.ExtendedPanId);
        var name = Get(ThreadMeshCopTlvTypes.NetworkName);
        var prefix = Get(ThreadMeshCopTlvTypes.MeshLocalPrefix);
        var policy = Get(ThreadMeshCopTlvTypes.SecurityPolicy);
        var timestamp = Get(isActive ? ThreadMeshCopTlvTypes.ActiveTimestamp : ThreadMeshCopTlvTypes.PendingTimestamp);

        IPAddress? meshLocalPrefix = null;
        // An 8-byte prefix becomes the upper half of an IPv6 address with the lower 8 bytes zero.
        // Any other length leaves it null.
        if (prefix.Length == 8)
        {
            var address = new byte[16];
            prefix.CopyTo(address);
            meshLocalPrefix = new IPAddress(address);
        }

        // A missing or wrong-length field becomes null, or an empty array for the keys, instead of
        // failing the parse. Example: a timestamp of 1000 seconds is stored as 1000 << 16 =
        // 65,536,000, and shifting right by 16 gives back 1000.
        dataset = new ThreadOperationalDataset(
            IsActive: isActive,
            // Channel TLV: 1-byte page followed by a 2-byte channel.
            PanId: panId.Length == 2 ? BinaryPrimitives.ReadUInt16BigEndian(panId) : null,
            ExtendedPanId: xpan.Length == 8 ? BinaryPrimitives.ReadUInt64BigEndian(xpan) : null,
            Channel: channel.Length == 3 ? BinaryPrimitives.ReadUInt16BigEndian(channel[1..]) : null,
            NetworkName: name.IsEmpty ? null : System.Text.Encoding.UTF8.GetString(name),
            MeshLocalPrefix: meshLocalPrefix,
            NetworkKey: Get(ThreadMeshCopTlvTypes.NetworkKey).ToArray(),
            Pskc: Get(ThreadMeshCopTlvTypes.Pskc).ToArray(),
            SecurityPolicy: policy.Length >= 3 ? new ThreadSecurityPolicy(BinaryPrimitives.ReadUInt16BigEndian(policy), policy[2]) : null,
            // Timestamp TLV: 48-bit seconds then 16 bits of ticks/authoritative flag.
            Timestamp: timestamp.Length == 8 ? DateTimeOffset.FromUnixTimeSeconds((long)(BinaryPrimitives.ReadUInt64BigEndian(timestamp) >> 16)) : null,
            RawTlvs: raw);
        return true;
    }
}
