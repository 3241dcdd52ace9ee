using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Core.Engine;

public class CapabilityExecutorResolver : ICapabilityExecutorResolver
{
    private readonly IReadOnlyDictionary<string, ICapabilityExecutor> _executors;

    public CapabilityExecutorResolver(IEnumerable<ICapabilityExecutor> executors, ILoggerFactory loggerFactory)
    {
        foreach (var executor in executors)
        {
            if (executor is CapabilityExecutor typedExecutor)
            {
                // Only inject a logger if the executor has a Logger property assignment available (always true for CapabilityExecutor)
                // We use CreateLogger(executor.GetType()) which returns ILogger
                typedExecutor.Logger = loggerFactory.CreateLogger(executor.GetType());
            }
        }

        // Keys have the form "connectorId.capabilityId"; a duplicate key makes ToDictionary throw,
        // so construction fails.
        _executors = executors.ToDictionary(e => $"{e.ConnectorId}.{e.CapabilityId}");
    }

    public ICapabilityExecutor? Resolve(string nodeType)
    {
        // Lookup is exact and case-sensitive; an unknown node type returns null.
        return _executors.TryGetValue(nodeType, out var executor) ? executor : null;
    }
}
