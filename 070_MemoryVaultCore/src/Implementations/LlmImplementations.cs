/*
 * Wraps chat providers in two ways. AiModelChatAdapter forwards prompts to a local IAiModel; when
 * that call throws, it logs a warning and passes the same prompts and token to a fallback
 * provider. LazyChatAdapter builds its inner provider on the first GenerateAsync call and reuses
 * it afterwards.
 */
using System.Collections.Concurrent;
using MemoryVault.Core.Abstractions;
using MemoryVault.Core.Models;

namespace MemoryVault.Core.Implementations;

/// <summary>
/// Exposes an <see cref="IAiModel"/> (GGUF) as <see cref="IModelProvider"/>, with extractive fallback if the
/// model is unavailable or generation fails.
/// </summary>
public sealed class AiModelChatAdapter : IModelProvider
{
    private readonly IAiModel _model;
    private readonly IModelProvider _fallback;
    private readonly IMemoryVaultLogger _logger;

    public AiModelChatAdapter(IAiModel model, IModelProvider fallback, IMemoryVaultLogger logger)
    {
        _model = model;
        _fallback = fallback;
        _logger = logger;
    }

    /// <summary>
    /// The single-prompt form supplies a fixed system prompt and takes the same fallback path.
    /// </summary>
    public Task<string> GenerateAsync(string prompt, CancellationToken cancellationToken = default)
        => GenerateAsync("You are a helpful assistant.", prompt, cancellationToken);

    public async Task<string> GenerateAsync(string systemPrompt, string userPrompt, CancellationToken cancellationToken = default)
    {
        try
        {
            // The catch below takes any exception, including OperationCanceledException, so a
            // cancelled call still reaches the fallback with the same token.
            return await _model.GenerateAsync(systemPrompt, userPrompt, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Warn($"GGUF chat '{_model.Id}' failed ({ex.Message}); using extractive fallback.");
            return await _fallback.GenerateAsync(systemPrompt, userPrompt, cancellationToken).ConfigureAwait(false);
        }
    }
}

/// <summary>
/// Defers constructing a (possibly heavy, locally-loaded) chat implementation until the first request,
/// so simply instantiating/registering isn't expensive.
/// </summary>
public sealed class LazyChatAdapter : IModelProvider
{
    private readonly Func<IModelProvider> _create;
    private IModelProvider? _inner;
    private readonly object _gate = new();

    public LazyChatAdapter(Func<IModelProvider> create) => _create = create;

    public Task<string> GenerateAsync(string prompt, CancellationToken cancellationToken = default)
        => Ensure().GenerateAsync(prompt, cancellationToken);

    public Task<string> GenerateAsync(string systemPrompt, string userPrompt, CancellationToken cancellationToken = default)
        => Ensure().GenerateAsync(systemPrompt, userPrompt, cancellationToken);

    private IModelProvider Ensure()
    {
        lock (_gate)
        {
            // The lock is held while _create runs, so concurrent first calls build one provider.
            // If _create throws, _inner stays null and the next call tries again.
            return _inner ??= _create();
        }
    }
}
