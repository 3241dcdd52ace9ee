/*
 * Data returned to the client for a chat turn: the bot reply, suggestions, an optional preview or
 * generated graph, intent details and recommended templates flattened into
 * TemplateRecommendationDto.
 */
using Dalsavik.MachineLearning.Chat.Models;

namespace Dalsavik.Cloud.Services.AiAssistant;

public sealed class CloudChatMessageResponse
{
    public string SessionId { get; set; } = string.Empty;
    public string BotMessage { get; set; } = string.Empty;
    public List<string> Suggestions { get; set; } = new();
    public WorkflowGraphPreview? GraphPreview { get; set; }
    public WorkflowGraph? GeneratedGraph { get; set; }
    /// <summary>
    /// True only when confidence met the threshold and the conversation reported it was ready to
    /// generate.
    /// </summary>
    public bool ReadyToGenerate { get; set; }
    public string? DetectedIntent { get; set; }
    public float IntentConfidence { get; set; }
    /// <summary>
    /// Set from whether GeneratedGraph is non-null.
    /// </summary>
    public bool AiGeneratedDraft { get; set; }
    public bool IsInformational { get; set; }
    public string? ActionIntent { get; set; }
    public List<TemplateRecommendationDto> RecommendedTemplates { get; set; } = new();
    public int? TemplateLoadId { get; set; }
}

public sealed class TemplateRecommendationDto
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public bool OnPremOnly { get; set; }
    public bool CloudReady { get; set; }
    public double Score { get; set; }
}
