namespace MemoryVault.Core.Abstractions;

/// <summary>Describes one model file on disk (GGUF, etc.).</summary>
public sealed class AiModelDescriptor
{
    /// <summary>
    /// Identifier passed to IAiModelFactory.Create.
    /// </summary>
    public required string Id { get; init; }
    public required string FileName { get; init; }
    /// <summary><see cref="AiModelRole.Chat"/> or <see cref="AiModelRole.Embedding"/>.</summary>
    public required AiModelRole Role { get; init; }
    public string? FullPath { get; init; }
    public string Kind { get; init; } = "gguf";
    public string? DisplayName { get; init; }
    /// <summary>
    /// Layers to offload to the GPU for this model.
    /// </summary>
    public int GpuLayerCount { get; init; }
}

/// <summary>Inference hints for generation (ignored for embedding models).</summary>
public sealed class AiGenerateOptions
{
    public int MaxTokens { get; init; } = 512;
    /// <summary>
    /// Context window in tokens. It covers both the prompt and the generated reply.
    /// </summary>
    public uint ContextSize { get; init; } = 2048;
    public float Temperature { get; init; } = 0.2f;
}
