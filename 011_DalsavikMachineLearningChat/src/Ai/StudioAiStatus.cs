/*
 * Init-only data holders: one reports whether the studio AI model is enabled and available, and
 * where models live; the other reports a model bootstrap attempt and embeds the status that
 * follows it.
 */
namespace Dalsavik.MachineLearning.Chat.Ai;

public sealed class StudioAiStatus
{
    public bool Enabled { get; init; }
    public bool Available { get; init; }
    public string? ModelId { get; init; }
    public string ModelsDirectory { get; init; } = string.Empty;
    public int GpuLayerCount { get; init; }
    public string Message { get; init; }

    public bool CanBootstrap { get; init; }
    public string? CatalogUrl { get; init; }
}

public sealed class WorkflowAiBootstrapResult
{
    public bool Success { get; init; }
    public string? ModelId { get; init; }
    public string? FileName { get; init; }
    public string? Error { get; init; }
    public bool AlreadyPresent { get; init; }
    /// <summary>
    /// null! only silences the nullable warning; the property stays null unless an initializer sets
    /// it.
    /// </summary>
    public StudioAiStatus Status { get; init; } = null!;
}
