namespace Dalsavik.MachineLearning.Chat.Models;

public class ConversationSession
{
    /// <summary>
    /// A new session gets a random GUID string unless set.
    /// </summary>
    public string SessionId { get; set; } = Guid.NewGuid().ToString();
    public IntentLabel? DetectedIntent { get; set; }
    public float IntentConfidence { get; set; }
    public ConversationState State { get; set; }
    public List<ConversationTurn> History { get; set; } = new();
    public WorkflowSlots Slots { get; set; } = new();
    public int TurnCount { get; set; }

    /// <summary>Template IDs from the last "suggest" reply, when no template is loaded yet.</summary>
    public List<int> LastRecommendedTemplateIds { get; set; } = new();

    /// <summary>Template ID to load once the user confirms they want it (e.g. "yes").</summary>
    public int? PendingTemplateLoadId { get; set; }

    /// <summary>
    /// True only with a detected intent and no missing required slots.
    /// </summary>
    public bool IsComplete => DetectedIntent.HasValue && Slots.MissingRequiredSlots.Count == 0;
}

public class ConversationTurn
{
    public string Role { get; set; } = string.Empty; // "user" or "bot"
    public string Content { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    public WorkflowIntent? Intent { get; set; }
    public string[] ExtractedSlots { get; set; } = Array.Empty<string>();
}
