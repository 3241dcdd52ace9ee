using Dalsavik.Core.Connectors;

namespace Dalsavik.Core.Engine;

public interface INodeRegistry
{
    IReadOnlyList<NodeDefinition> GetAll();
    /// <summary>
    /// Returns null when no node type is registered under the given name.
    /// </summary>
    NodeDefinition? Get(string nodeType);
    /// <summary>Returns all connector definitions registered via <see cref="IDeviceConnector"/>.
    /// Used by workflow validation to route <c>device://</c> URIs to the single owning
    /// connector when an isolated (non-additive) connector_type is set on a node.</summary>
    IReadOnlyList<DeviceConnectorDefinition> GetConnectors();
    CapabilityContract? GetContract(string nodeType);
    /// <summary>
    /// Returns problems as a list of messages rather than throwing on the first one.
    /// </summary>
    List<string> ValidateWorkflow(WorkflowDefinition workflow);
    WorkflowInspection InspectWorkflow(WorkflowDefinition workflow);
    SafetyReport AnalyzeWorkflowSafety(WorkflowDefinition workflow);
}
