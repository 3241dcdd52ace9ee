using Dalsavik.MachineLearning.Chat.Models;

namespace Dalsavik.Api.Models;

/// <summary>
/// Collections start empty, so they serialise as [] rather than null when a turn fills nothing in.
/// </summary>
public class ChatMessageResponse
{
    public string       SessionId      { get; set; } = string.Empty;
    public string       BotMessage     { get; set; } = string.Empty;
    public List<string> Suggestions    { get; set; } = new();
    /// <summary>
    /// SlotsFound is an array while SlotsMissing is a list. Both start empty.
    /// </summary>
    public string[]     SlotsFound     { get; set; } = Array.Empty<string>();
    public List<string> SlotsMissing   { get; set; } = new();
    public List<TemplateRecommendationDto> RecommendedTemplates { get; set; } = new();
    /// <summary>
    /// Every response reports "2.5" unless the code building it overwrites the value.
    /// </summary>
    public string       AssistantVersion { get; set; } = "2.5";

    /// <summary>Guided question id for UI context hints.</summary>
    public string? QuestionType { get; set; }

    /// <summary>Primary missing parameter to collect next.</summary>
    public string? MissingSlot { get; set; }

    /// <summary>
    /// Intent label chosen by the deterministic router. Present on both
    /// clarification AND definitive responses.
    /// </summary>
    public string? DetectedIntent { get; set; }

    /// <summary>
    /// Intent classifier confidence for analytics/tuning.
    /// </summary>
    public float IntentConfidence { get; set; }

    /// <summary>
    /// Distinguishes DSL-derived graphs from purely AI-fabricated previews.
    /// This is true whenever AI authored,
    /// replaced, repaired, inspired, or warranted the current graph/answer.
    /// </summary>
    public bool AiGeneratedDraft { get; set; }

    /// <summary>
    /// Human-readable reminder that AI-assisted output requires dryrun,
    /// validation, and explicit user review before deployment.
    /// </summary>
    public string? AiDisclaimer { get; set; }

    /// <summary>
    /// True when the session turn is informational/capability discovery rather than
    /// a workflow-build request. Chat host should skip the Diagram History UI.
    /// </summary>
    public bool IsInformational { get; set; }

    /// <summary>
    /// Null | "propose" | "execute" — propose produces a confirmation request;
    /// execute runs a confirmed, safety-gated action.
    /// </summary>
    public string? ActionIntent { get; set; }

    /// <summary>Matched library template id when build intent resolved catalog content.</summary>
    public int? TemplateLoadId { get; set; }

    /// <summary>
    /// Both graph fields stay null unless set. Clients must handle either one, both or neither
    /// being present.
    /// </summary>
    public WorkflowGraphPreview? GraphPreview { get; set; }
    public WorkflowGraph? GeneratedGraph { get; set; }

    public bool ReadyToGenerate { get; set; }
}
