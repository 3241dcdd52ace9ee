namespace MemoryVault.Core.Abstractions;

/// <summary>
/// Resolves AI models from disk — current app uses GGUF under <c>models/gguf/</c> (LLamaSharp).
/// </summary>
public interface IAiModelFactory
{
    IReadOnlyList<AiModelDescriptor> List();
    IAiModel Create(string modelId);
    /// <summary>
    /// Returns the model used for chat, without the caller picking an id.
    /// </summary>
    IAiModel CreateChat();
    IAiModel CreateEmbedding();
}
