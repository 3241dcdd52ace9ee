/*
 * Serves dataset TLVs directly from hex in a border router's TXT records, read from activeDataset
 * or pendingDataset with colons removed. No network request is made, and the token is never
 * consulted. A missing key or malformed hex returns empty, which a composite gateway treats as a
 * cue to try its next gateway.
 */
using MatterBridge.Core.Models.Thread;

namespace MatterBridge.Discovery.Thread;

/// <summary>
/// Reads operational dataset hex from MeshCoP TXT records when present.
/// </summary>
public sealed class TxtRecordThreadBorderRouterGateway : IThreadBorderRouterGateway
{
    public ValueTask<ReadOnlyMemory<byte>> GetActiveOperationalDatasetTlvAsync(
        ThreadBorderRouterInfo borderRouter,
        CancellationToken cancellationToken)
    {
        return ValueTask.FromResult(ReadDataset(borderRouter, "activeDataset"));
    }

    public ValueTask<ReadOnlyMemory<byte>> GetPendingOperationalDatasetTlvAsync(
        ThreadBorderRouterInfo borderRouter,
        CancellationToken cancellationToken)
    {
        return ValueTask.FromResult(ReadDataset(borderRouter, "pendingDataset"));
    }

    private static ReadOnlyMemory<byte> ReadDataset(ThreadBorderRouterInfo borderRouter, string key)
    {
        if (borderRouter.TxtRecords is null ||
            !borderRouter.TxtRecords.TryGetValue(key, out string? hex))
        {
            return ReadOnlyMemory<byte>.Empty;
        }

        try
        {
            // Odd length or non-hex digits throw a FormatException, which is caught below.
            return Convert.FromHexString(hex.Replace(":", string.Empty, StringComparison.Ordinal));
        }
        catch (FormatException)
        {
            return ReadOnlyMemory<byte>.Empty;
        }
    }
}
