using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MatterBridge.Discovery.Thread;

/// <summary>
/// Thread metadata integration contract.
///
/// This interface provides only metadata enrichment for Matter discovery:
/// it returns Thread fields for a host as TXT-like key/values.
/// </summary>
public interface IThreadMetadataProvider
{
    /// <summary>
    /// Returns Thread fields for the given host as TXT-like key/value pairs, used only to enrich
    /// discovery results.
    /// </summary>
    ValueTask<IReadOnlyDictionary<string, string>> GetMetadataAsync(
        string hostName,
        CancellationToken cancellationToken);
}
