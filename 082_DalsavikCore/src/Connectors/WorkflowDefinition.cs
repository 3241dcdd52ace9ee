/*
 * Holds a workflow graph as mutable lists of node instances and edges, together with an id, a name
 * and a version that starts at 1.
 */
namespace Dalsavik.Core.Connectors;

/// <summary>Serialisable workflow graph (nodes + edges).</summary>
public class WorkflowDefinition
{
    public int WorkflowId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int Version { get; set; } = 1;
    public List<NodeInstance> Nodes { get; set; } = new();
    public List<WorkflowEdge> Edges { get; set; } = new();
}
