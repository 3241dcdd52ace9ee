using Dalsavik.Core.Connectors;

namespace Dalsavik.Core.Engine;

/// <summary>Resolves the executor for a node type (connector.* or core.*).</summary>
public interface ICapabilityExecutorResolver
{
    /// <summary>
    /// Takes either connector.* or core.* node types.
    /// </summary>
    ICapabilityExecutor Resolve(string nodeType);
}
