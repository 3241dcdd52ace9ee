using Dalsavik.MachineLearning.Chat.Templates;

namespace Dalsavik.MachineLearning.Chat.Models;

public class BotResponse
{
    public string Message { get; set; } = string.Empty;
    public List<string> Suggestions { get; set; } = new();
    /// <summary>
    /// Sent as the suggestion list; ids are kept in ConversationSession.LastRecommendedTemplateIds.
    /// </summary>
    public List<TemplateRecommendation> RecommendedTemplates { get; set; } = new();
    public string? QuestionType { get; set; }
    public string? MissingSlot { get; set; }
    public WorkflowGraphPreview? GraphPreview { get; set; }
    public bool ReadyToGenerate { get; set; }
    public bool IsInformational { get; set; }

    /// <summary>Studio assistant hint: refreshGraph, deactivate, activate, runTest, executionLog, switchTab.</summary>
    public string? ActionIntent { get; set; }

    /// <summary>When the user asked to load a specific catalog template by id.</summary>
    public int? TemplateLoadId { get; set; }
}
