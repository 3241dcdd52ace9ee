namespace Dalsavik.Core.Connectors;

/// <summary>One node of a workflow graph: its type, label, settings and wiring.</summary>
public class NodeInstance
{
    public string NodeId { get; set; } = string.Empty;
    public string NodeType { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public Dictionary<string, object?> Settings { get; set; } = new();
    public string? DeviceInstanceId { get; set; }
    public NodeCanvasPosition? Position { get; set; }
    public List<NodeConnection> Inputs { get; set; } = new();
    public List<NodeConnection> Outputs { get; set; } = new();
}

/// <summary>A wire between two nodes, seen from either end.</summary>
public class NodeConnection
{
    public string SourceNodeId { get; set; } = string.Empty;
    public string TargetNodeId { get; set; } = string.Empty;
    public string? SourceHandle { get; set; }
}

/// <summary>An edge of the workflow graph as stored.</summary>
public class WorkflowEdge
{
    public string Id { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string Target { get; set; } = string.Empty;
    public string? SourceHandle { get; set; }
    public string? TargetHandle { get; set; }
}
