/*
 * Models a workflow graph as nodes with integer positions and data, joined by edges that name
 * source and target ids, plus a flag for AI-generated drafts. NodeData renames two properties for
 * JSON, so their serialized names differ from the C# ones.
 */
using System.Text.Json.Serialization;

namespace Dalsavik.MachineLearning.Chat.Models;

public class WorkflowGraph
{
    public List<FlowNode> Nodes { get; set; } = new();
    public List<FlowEdge> Edges { get; set; } = new();
    public bool AiGeneratedDraft { get; set; }
}

public class FlowNode
{
    public string Id { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public NodePosition Position { get; set; } = new();
    public NodeData Data { get; set; } = new();
}

public class NodePosition
{
    public int X { get; set; }
    public int Y { get; set; }
}

public class NodeData
{
    /// <summary>
    /// Serialized as "nodeType", so JSON readers and writers see that name rather than AdaptorId.
    /// </summary>
    [JsonPropertyName("nodeType")]
    public string AdaptorId { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;

    /// <summary>
    /// Serialized as "settings"; it is nullable, so a node may carry no configuration at all.
    /// </summary>
    [JsonPropertyName("settings")]
    public Dictionary<string, object>? Config { get; set; }
}

public class FlowEdge
{
    public string Id { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string Target { get; set; } = string.Empty;
    public string? SourceHandle { get; set; }
    public string? TargetHandle { get; set; }
    public bool Animated { get; set; }
    public EdgeStyle? Style { get; set; }
}

public class EdgeStyle
{
    public string? Stroke { get; set; }
}
