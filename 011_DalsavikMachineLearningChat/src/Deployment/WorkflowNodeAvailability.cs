/*
 * Decides which node types a deployment can run, using an available registry and a catalog
 * registry that defaults to it. Locally, any type known to either registry is available. In cloud
 * mode, a type must be in the available registry.
 */
using Dalsavik.Core.Deployment;
using Dalsavik.Core.Engine;

namespace Dalsavik.MachineLearning.Chat.Deployment;

public sealed class WorkflowNodeAvailability : IWorkflowNodeAvailability
{
    private readonly IDeploymentProfile _deployment;
    private readonly INodeRegistry _availableRegistry;
    private readonly INodeRegistry _catalogRegistry;

    public WorkflowNodeAvailability(
        IDeploymentProfile deployment,
        INodeRegistry availableRegistry,
        INodeRegistry? catalogRegistry = null)
    {
        _deployment = deployment;
        _availableRegistry = availableRegistry;
        _catalogRegistry = catalogRegistry ?? availableRegistry;
    }

    public bool IsCloud => _deployment.IsCloud;

    public bool IsNodeAvailable(string nodeType)
    {
        var inCatalog = _catalogRegistry.Get(nodeType) != null;
        var inAvailable = _availableRegistry.Get(nodeType) != null;

        if (!inCatalog && !inAvailable)
        {
            return false;
        }

        // For example, a type that is only in the catalog is available locally but not in cloud
        // mode.
        return !_deployment.IsCloud || inAvailable;
    }

    public string GetDisplayName(string nodeType) =>
        _catalogRegistry.Get(nodeType)?.DisplayName ?? nodeType;

    public IReadOnlyList<string> GetUnavailable(IEnumerable<string> nodeTypes)
    {
        // Local deployments never report unavailable types here. In cloud mode, duplicates are
        // collapsed case-insensitively and the first spelling is kept.
        if (!_deployment.IsCloud)
        {
            return Array.Empty<string>();
        }

        var blocked = new List<string>();
        foreach (var nodeType in nodeTypes.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!IsNodeAvailable(nodeType))
            {
                blocked.Add(nodeType);
            }
        }

        return blocked;
    }
}
