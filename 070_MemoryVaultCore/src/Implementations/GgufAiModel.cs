using System.Text;
using LLama;
using LLama.Common;
using LLama.Sampling;
using MemoryVault.Core.Abstractions;

namespace MemoryVault.Core.Implementations;

/// <summary>
/// A local GGUF model run through LLamaSharp: chat answers with the model's own chat template, or
/// embeddings. The weights load on first use and stay loaded.
/// </summary>
public sealed class GgufAiModel : IAiModel, IDisposable
{
    private readonly AiModelDescriptor _descriptor;
    private readonly IMemoryVaultLogger _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private LLamaWeights? _weights;
    private ModelParams? _params;
    private LLamaEmbedder? _embedder;

    public GgufAiModel(AiModelDescriptor descriptor, IMemoryVaultLogger logger)
    {
        _descriptor = descriptor;
        _logger = logger;
    }

    public string Id => _descriptor.Id;
    public AiModelRole Role => _descriptor.Role;

    public int EmbeddingDimensions
    {
        get
        {
            EnsureLoaded(2048);
            return _embedder?.EmbeddingSize ?? _weights!.EmbeddingSize;
        }
    }

    public Task<string> GenerateAsync(string systemPrompt, string userPrompt, CancellationToken cancellationToken = default) =>
        GenerateAsync(systemPrompt, userPrompt, new AiGenerateOptions(), cancellationToken);

    public async Task<string> GenerateAsync(string systemPrompt, string userPrompt, AiGenerateOptions options, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            EnsureLoaded(options.ContextSize);
            var executor = new StatelessExecutor(_weights!, _params!) { ApplyTemplate = true, SystemMessage = systemPrompt };
            var inference = new InferenceParams
            {
                MaxTokens = options.MaxTokens,
                SamplingPipeline = new DefaultSamplingPipeline { Temperature = options.Temperature },
            };
            var text = new StringBuilder();
            await foreach (var token in executor.InferAsync(userPrompt, inference, cancellationToken).ConfigureAwait(false))
                text.Append(token);
            return text.ToString().Trim();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<float[]> EmbedAsync(string text, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            EnsureLoaded(2048);
            _embedder ??= new LLamaEmbedder(_weights!, _params!);
            var vectors = await _embedder.GetEmbeddings(text, cancellationToken).ConfigureAwait(false);
            return vectors.Count > 0 ? vectors[0] : Array.Empty<float>();
        }
        finally
        {
            _gate.Release();
        }
    }

    private void EnsureLoaded(uint contextSize)
    {
        if (_weights is not null) return;
        var path = _descriptor.FullPath ?? _descriptor.FileName;
        _params = new ModelParams(path)
        {
            ContextSize = contextSize,
            GpuLayerCount = _descriptor.GpuLayerCount,
            Embeddings = _descriptor.Role == AiModelRole.Embedding,
        };
        _weights = LLamaWeights.LoadFromFile(_params);
        _logger.Info($"Loaded GGUF model '{_descriptor.Id}' from {path}.");
    }

    public void Dispose()
    {
        _embedder?.Dispose();
        _weights?.Dispose();
        _gate.Dispose();
    }
}
