using System;
using System.Threading;
using System.Threading.Tasks;
using MatterBridge.Core.Models.Thread;

namespace MatterBridge.Discovery.Thread;

/// <summary>
/// Parses Thread operational dataset TLVs into Core Thread domain models.
/// </summary>
public interface IThreadOperationalDatasetParser
{
    /// <summary>
    /// Returns false when the TLVs cannot be parsed as an active dataset; the out value should then
    /// not be used.
    /// </summary>
    bool TryParseActive(ReadOnlySpan<byte> operationalDatasetTlv, out ThreadOperationalDataset dataset);
    /// <summary>
    /// Same contract as TryParseActive, but for a pending dataset.
    /// </summary>
    bool TryParsePending(ReadOnlySpan<byte> operationalDatasetTlv, out ThreadOperationalDataset dataset);
}

/// <summary>
/// Retrieves Thread operational datasets from OpenThread Border Router (or compatible) endpoints.
/// </summary>
public interface IThreadBorderRouterGateway
{
    /// <summary>
    /// Returns the raw TLV bytes for the active operational dataset; they are meant to be decoded
    /// by an IThreadOperationalDatasetParser.
    /// </summary>
    ValueTask<ReadOnlyMemory<byte>> GetActiveOperationalDatasetTlvAsync(
        ThreadBorderRouterInfo borderRouter,
        CancellationToken cancellationToken);

    /// <summary>
    /// Same as the active variant, but returns the raw TLVs of the pending dataset.
    /// </summary>
    ValueTask<ReadOnlyMemory<byte>> GetPendingOperationalDatasetTlvAsync(
        ThreadBorderRouterInfo borderRouter,
        CancellationToken cancellationToken);
}
