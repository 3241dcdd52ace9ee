namespace MemoryVault.Core.Abstractions;

/// <summary>Chat / completion from the already-running local model (loaded elsewhere).</summary>
public interface IModelProvider
{
    /// <summary>
    /// Single-prompt form with no separate system prompt.
    /// </summary>
    Task<string> GenerateAsync(string prompt, CancellationToken cancellationToken = default);
    Task<string> GenerateAsync(string systemPrompt, string userPrompt, CancellationToken cancellationToken = default);
}
