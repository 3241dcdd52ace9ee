using MatterBridge.Core.Models;
using MatterBridge.Discovery.Thread;

namespace MatterBridge.Discovery.Srp;

/// <summary>
/// SRP resolver that derives the Thread TXT fields from the device's own DNS-SD TXT records.
/// </summary>
public sealed class ThreadSrpTxtResolver : ISrpResolver
{
    public ValueTask<IReadOnlyDictionary<string, string>> ResolveTxtRecordsAsync(
        MatterDeviceDiscovered discoveredDevice,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(MatterThreadTxtMetadataProvider.FromDevice(discoveredDevice));
    }
}
