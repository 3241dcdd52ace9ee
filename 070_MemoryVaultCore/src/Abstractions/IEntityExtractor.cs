/*
 * Contract that extracts entities from one memory item asynchronously.
 */
using MemoryVault.Core.Models;

namespace MemoryVault.Core.Abstractions;

public interface IEntityExtractor
{
    Task<EntityExtractionResult> ExtractAsync(MemoryItem item, CancellationToken cancellationToken = default);
}
