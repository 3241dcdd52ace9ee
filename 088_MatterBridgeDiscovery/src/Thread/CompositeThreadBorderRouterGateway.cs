/*
 * Asks a fixed list of gateways for a dataset, in the order given, and returns the first non-empty
 * TLV. It returns an empty result only when every gateway comes back empty. Active and pending
 * requests each start again from the first gateway, so one gateway may supply the active dataset
 * and another the pending one.
 */
using MatterBridge.Core.Models.Thread;

namespace MatterBridge.Discovery.Thread;

/// <summary>
/// Tries multiple gateways in order until one returns a non-empty dataset.
/// </summary>
public sealed class CompositeThreadBorderRouterGateway : IThreadBorderRouterGateway
{
    private readonly IThreadBorderRouterGateway[] _gateways;

    /// <summary>
    /// The array is kept as passed, so its order is the fallback order. A null or zero-length array
    /// throws here, which rules out a gateway that could never answer.
    /// </summary>
    public CompositeThreadBorderRouterGateway(params IThreadBorderRouterGateway[] gateways)
    {
        ArgumentNullException.ThrowIfNull(gateways);
        if (gateways.Length == 0)
        {
            throw new ArgumentException("At least one gateway is required.", nameof(gateways));
        }

        _gateways = gateways;
    }

    public async ValueTask<ReadOnlyMemory<byte>> GetActiveOperationalDatasetTlvAsync(
        ThreadBorderRouterInfo borderRouter,
        CancellationToken cancellationToken)
    {
        foreach (IThreadBorderRouterGateway gateway in _gateways)
        {
            // Gateways are called one after another. An exception from any of them ends the search
            // and reaches the caller instead of falling through to the next gateway.
            ReadOnlyMemory<byte> dataset = await gateway
                .GetActiveOperationalDatasetTlvAsync(borderRouter, cancellationToken)
                .ConfigureAwait(false);

            if (!dataset.IsEmpty)
            {
                return dataset;
            }
        }

        return ReadOnlyMemory<byte>.Empty;
    }

    public async ValueTask<ReadOnlyMemory<byte>> GetPendingOperationalDatasetTlvAsync(
        ThreadBorderRouterInfo borderRouter,
        CancellationToken cancellationToken)
    {
        foreach (IThreadBorderRouterGateway gateway in _gateways)
        {
            ReadOnlyMemory<byte> dataset = await gateway
                .GetPendingOperationalDatasetTlvAsync(borderRouter, cancellationToken)
                .ConfigureAwait(false);

            if (!dataset.IsEmpty)
            {
                return dataset;
            }
        }

        return ReadOnlyMemory<byte>.Empty;
    }
}
