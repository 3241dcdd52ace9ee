using MatterBridge.Core.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

#nullable enable
namespace MatterBridge.Discovery.Srp
{
    /// <summary>
    /// Resolves a <see cref="MatterDeviceDiscovered"/> instance through an SRP DNS-SD endpoint
    /// and returns its TXT records.
    /// </summary>
    public interface ISrpResolver
    {
        /// <summary>
        /// The result maps TXT keys to values. It is a ValueTask, so it should be awaited only
        /// once.
        /// </summary>
        ValueTask<IReadOnlyDictionary<string, string>> ResolveTxtRecordsAsync(
            MatterDeviceDiscovered discoveredDevice,
            CancellationToken cancellationToken);
    }
}
