using MemoryVault.Core.Models;

namespace MemoryVault.Core.Abstractions;

/// <summary>
/// Extracts searchable text from PDF, Word, Excel over a stream.
/// </summary>
public interface IDocumentProcessor
{
    /// <summary>
    /// Decides from the file name alone, before any content is read.
    /// </summary>
    bool CanProcess(string fileName);
    Task<DocumentExtraction> ProcessAsync(Stream content, string fileName, CancellationToken cancellationToken = default);
}
