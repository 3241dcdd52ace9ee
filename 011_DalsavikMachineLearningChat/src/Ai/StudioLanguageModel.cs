using MemoryVault.Core.Abstractions;
using MemoryVault.Core.Implementations;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Dalsavik.MachineLearning.Chat.Ai;

/// <summary>
/// The Studio's local language model: the chat GGUF in the Workflow AI models folder, loaded
/// through the memory vault's model factory. Unavailable until a model file is there.
/// </summary>
public sealed class StudioLanguageModel : IStudioLanguageModel
{
    private const string DefaultCatalogUrl = "https://www.dalsavik.example/models/v1/index.json";

    private readonly WorkflowAiOptions _options;
    private readonly ILogger<StudioLanguageModel> _logger;
    private readonly object _gate = new();
    private IAiModel? _model;
    private string _message = "Workflow AI model not loaded yet.";

    /// <summary>
    /// The model loads in the constructor, so the first resolution of this singleton pays the
    /// loading cost.
    /// </summary>
    public StudioLanguageModel(IOptions<WorkflowAiOptions> options, ILogger<StudioLanguageModel> logger)
    {
        _options = options.Value;
        _logger = logger;
        Reload();
    }

    /// <summary>
    /// _model is read without the lock. During a Reload it is null, so callers see the model as
    /// unavailable until loading finishes.
    /// </summary>
    public bool IsAvailable => _model is not null;

    public StudioAiStatus GetStatus() => new()
    {
        Enabled = _options.Enabled,
        Available = IsAvailable,
        ModelId = _model?.Id,
        ModelsDirectory = ResolveModelsDirectoryPublic(),
        GpuLayerCount = _options.GpuLayerCount,
        Message = _message,
        CanBootstrap = _options.Enabled && _options.AllowBootstrapDownload && !IsAvailable,
        CatalogUrl = ResolveCatalogUrlPublic(),
    };

    /// <summary>
    /// The model is cleared first, so after a disabled setting, a missing file or a failure,
    /// GenerateAsync throws with the matching message.
    /// </summary>
    public void Reload()
    {
        lock (_gate)
        {
            _model = null;
            if (!_options.Enabled)
            {
                _message = "Workflow AI is disabled.";
                return;
            }

            var dir = ResolveModelsDirectoryPublic();
            try
            {
                var factory = AiModelFactory.CreateFromDirectory(
                    new MsLoggerMemoryVaultAdapter(_logger), dir, _options.DefaultChatModel, null, _options.GpuLayerCount);
                // Only chat-role models whose file exists count. The configured default sorts
                // first when present; otherwise the first listed model wins, because the ordering
                // is stable.
                var chat = factory.List()
                    .Where(d => d.Role == AiModelRole.Chat && d.FullPath is not null && File.Exists(d.FullPath))
                    .OrderByDescending(d => string.Equals(d.Id, _options.DefaultChatModel, StringComparison.OrdinalIgnoreCase))
                    .FirstOrDefault();
                if (chat is null)
                {
                    _message = $"No Workflow AI model file in {dir}.";
                    return;
                }
                _model = factory.Create(chat.Id);
                _message = $"Workflow AI model '{chat.Id}' ready.";
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Workflow AI model could not be loaded from {Dir}.", dir);
                _message = "Workflow AI model could not be loaded: " + ex.Message;
            }
        }
    }

    public Task<string> GenerateAsync(string systemPrompt, string userPrompt, CancellationToken cancellationToken = default)
    {
        // The field is read once, so a concurrent Reload cannot null it between the check and the
        // call.
        var model = _model ?? throw new InvalidOperationException(_message);
        return model.GenerateAsync(systemPrompt, userPrompt, new AiGenerateOptions
        {
            MaxTokens = _options.MaxTokens,
            ContextSize = _options.ContextSize,
            Temperature = _options.Temperature,
        }, cancellationToken);
    }

    /// <summary>
    /// An empty setting falls back to models/workflow-ai under the app base directory. A relative
    /// configured path resolves against the current working directory.
    /// </summary>
    public string ResolveModelsDirectoryPublic() =>
        Path.GetFullPath(string.IsNullOrWhiteSpace(_options.ModelsDirectory)
            ? Path.Combine(AppContext.BaseDirectory, "models", "workflow-ai")
            : _options.ModelsDirectory);

    public string ResolveCatalogUrlPublic() =>
        string.IsNullOrWhiteSpace(_options.CatalogUrl) ? DefaultCatalogUrl : _options.CatalogUrl.Trim();
}
