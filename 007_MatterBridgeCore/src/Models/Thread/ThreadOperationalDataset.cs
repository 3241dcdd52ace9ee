using System.Net;

namespace MatterBridge.Core.Models.Thread;

/// <summary>
/// Represents the Thread Active Operational Dataset fields attributable to documented Thread TLV formats.
/// </summary>
/// <param name="IsActive">Whether the dataset is the Thread Active Operational Dataset.</param>
/// <param name="PanId">The Thread PAN ID when present.</param>
/// <param name="ExtendedPanId">The Thread Extended PAN ID when present.</param>
/// <param name="Channel">The Thread radio channel when present.</param>
/// <param name="NetworkName">The Thread Network Name when present.</param>
/// <param name="MeshLocalPrefix">The Thread Mesh-Local Prefix when present.</param>
/// <param name="NetworkKey">The Thread Network Key bytes when present.</param>
/// <param name="Pskc">The Thread PSKc bytes when present.</param>
/// <param name="SecurityPolicy">The Thread security policy when present.</param>
/// <param name="Timestamp">The Thread Active Timestamp when present.</param>
/// <param name="RawTlvs">All parsed TLVs keyed by TLV type.</param>
public sealed record ThreadOperationalDataset(
    bool IsActive,
    ushort? PanId,
    ulong? ExtendedPanId,
    ushort? Channel,
    string? NetworkName,
    IPAddress? MeshLocalPrefix,
    ReadOnlyMemory<byte> NetworkKey,
    ReadOnlyMemory<byte> Pskc,
    ThreadSecurityPolicy? SecurityPolicy,
    DateTimeOffset? Timestamp,
    IReadOnlyDictionary<byte, ReadOnlyMemory<byte>> RawTlvs);
