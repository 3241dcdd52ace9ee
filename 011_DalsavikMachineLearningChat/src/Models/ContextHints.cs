/*
 * Carries UI context for a chat request: which assistant surface is active, plus the selected
 * workflow's tab, id, name and state flags.
 */
namespace Dalsavik.MachineLearning.Chat.Models;

public class ContextHints
{
    public const string StudioSurface = "studio";

    /// <summary>UI surface: general (workflow builder) or studio (live tools).</summary>
    public string? AssistantSurface { get; set; }

    /// <summary>
    /// True only for "studio" in any casing; a null or any other surface gives false.
    /// </summary>
    public bool IsStudioWorkflowAssistant =>
        string.Equals(AssistantSurface, StudioSurface, StringComparison.OrdinalIgnoreCase);
    public string? ActiveTab { get; set; }
    public int? SelectedWorkflowId { get; set; }
    public string? SelectedWorkflowName { get; set; }
    public bool? IsScheduled { get; set; }
    public string? LifecycleState { get; set; }
    public bool? IsCloud { get; set; }
}
