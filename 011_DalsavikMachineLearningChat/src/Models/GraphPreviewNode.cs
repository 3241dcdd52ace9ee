/*
 * A lightweight preview node that holds only an id, label and type.
 */
namespace Dalsavik.MachineLearning.Chat.Models;

public class GraphPreviewNode
{
    public string Id { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
}
