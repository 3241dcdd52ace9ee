namespace Dalsavik.MachineLearning.Chat.Ai;

/// <summary>Local in-process model for Studio Workflow AI (no external URL).</summary>
public interface IStudioLanguageModel
{
    bool IsAvailable { get; }

    StudioAiStatus GetStatus();

    void Reload();

    Task<string> GenerateAsync(string systemPrompt, string userPrompt, CancellationToken cancellationToken = default);
}
