using MemoryVault.Core.Abstractions;

namespace MemoryVault.Core.Implementations;

/// <summary>
/// Exposes an <see cref="IAiModel"/> (GGUF embedding) as <see cref="IEmbeddingProvider"/>,
/// with lexical fallback if the model is unavailable or embedding fails.
/// </summary>
public sealed class AiModelEmbeddingAdapter : IEmbeddingProvider
{
    private readonly IAiModel _model;
    private readonly IEmbeddingProvider _fallback;
    private readonly IMemoryVaultLogger _logger;

    public AiModelEmbeddingAdapter(IAiModel model, IEmbeddingProvider fallback, IMemoryVaultLogger logger)
    {
        _model = model;
        _fallback = fallback;
        _logger = logger;
    }

    /// <summary>
    /// Falls back to the fallback's size if the model throws, so callers must not mix vectors from
    /// both providers in one index.
    /// </summary>
    public int Dimensions
    {
        get
        {
            try
            {
                return _model.EmbeddingDimensions;
            }
            catch
            {
                return _fallback.Dimensions;
            }
        }
    }

    public async Task<float[]> EmbedAsync(string text, CancellationToken cancellationToken = default)
    {
        try
        {
            // Any exception is caught when the fallback's size matches the reported size, including
            // cancellation, so a cancelled call still reaches the fallback with the same token.
            return await _model.EmbedAsync(text, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (Dimensions == _fallback.Dimensions)
        {
            // Only the message is logged; the stack trace is dropped.
            _logger.Warn($"GGUF embedding '{_model.Id}' failed ({ex.Message}); using lexical fallback.");
            return await _fallback.EmbedAsync(text, cancellationToken).ConfigureAwait(false);
        }
    }
}
