namespace MemoryVault.Core.Abstractions;

/// <summary>
/// The numeric values are fixed, so keep them stable wherever the role is stored.
/// </summary>
public enum AiModelRole
{
    Chat = 0,
    Embedding = 1
}

/// <summary>
/// One loaded local model (embedding or chat). Prefer this over bare <see cref="IModelProvider"/>.
/// </summary>
public interface IAiModel
{
    string Id { get; }
    AiModelRole Role { get; }
    Task<string> GenerateAsync(string systemPrompt, string userPrompt, CancellationToken cancellationToken = default);
    Task<string> GenerateAsync(
        string systemPrompt,
        string userPrompt,
        AiGenerateOptions options,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// The returned vector's length should match EmbeddingDimensions.
    /// </summary>
    Task<float[]> EmbedAsync(string text, CancellationToken cancellationToken = default);
    int EmbeddingDimensions { get; }
}
