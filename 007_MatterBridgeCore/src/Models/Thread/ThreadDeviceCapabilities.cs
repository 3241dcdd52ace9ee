namespace MatterBridge.Core.Models.Thread;

/// <summary>
/// Represents Thread device discovery metadata attributable to mDNS TXT records described by Thread MeshCoP.
/// </summary>
/// <param name="SupportsThread">Whether the record describes a Thread MeshCoP capable device or border router.</param>
/// <param name="IsBorderRouterAdvertisement">Whether the record uses the Thread border router service type.</param>
/// <param name="IsMeshCoPService">Whether the record uses the Thread MeshCoP service type.</param>
/// <param name="LongDiscriminator">The Thread long discriminator extracted from an instance name when present.</param>
/// <param name="ThreadTxtFlag">The value of the Thread mDNS TXT flag <c>sb</c>, when present.</param>
/// <param name="NetworkName">The Thread Network Name from mDNS TXT field <c>nn</c>, when present.</param>
/// <param name="ExtendedPanId">The Thread Extended PAN ID from mDNS TXT field <c>xp</c>, when present.</param>
public sealed record ThreadDeviceCapabilities(
    bool SupportsThread,
    bool IsBorderRouterAdvertisement,
    bool IsMeshCoPService,
    ushort? LongDiscriminator,
    byte? ThreadTxtFlag,
    string? NetworkName,
    ulong? ExtendedPanId);
