namespace MemoryVault.Core.Abstractions;

/// <summary>
/// Embeddings off the main chat model (see <see cref="IModelProvider"/>).
/// </summary>
public interface IEmbeddingProvider
{
    /// <summary>
    /// Every vector from EmbedAsync should have this length.
    /// </summary>
    int Dimensions { get; }
    Task<float[]> EmbedAsync(string text, CancellationToken cancellationToken = default);
}
