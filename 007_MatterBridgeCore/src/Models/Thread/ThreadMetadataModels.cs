/*
 * Immutable records for Thread device metadata, network credentials and commissioning requests.
 */
using MatterBridge.Core.Common;

namespace MatterBridge.Core.Models.Thread;

public sealed record ThreadDeviceMetadata(
    ThreadDeviceCapabilities Capabilities,
    ThreadOperationalDataset? ActiveDataset,
    ThreadOperationalDataset? PendingDataset,
    ThreadBorderRouterInfo? AssociatedBorderRouter);

public sealed record ThreadNetworkCredentials(
    ReadOnlyMemory<byte> OperationalDatasetTlv,
    string? NetworkName = null);

/// <summary>
/// Record equality compares this array by reference, so two requests holding equal bytes in
/// different arrays are unequal.
/// </summary>
public sealed record ThreadCommissioningRequest(
    byte[] OperationalDatasetTlv,
    ulong? Breadcrumb = null);
