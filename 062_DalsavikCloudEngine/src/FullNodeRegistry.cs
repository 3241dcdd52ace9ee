using Dalsavik.Connectors.Infrastructure;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Cloud.Engine;

/// <summary>
/// Registry for server-side Dalsavik hosts that evaluate full workflow structure.
/// Unlike the limited registry, this subtype marks cloud-incompatible
/// capabilities as supported so valid canvas workflows are not treated as NOT
/// READY.
/// </summary>
public sealed class FullNodeRegistry(
    IEnumerable<DeviceConnectorDefinition> connectors,
    IEnumerable<BuiltInConnectorCatalog>? builtInCatalogs = null,
    PluginConnectorIds? pluginIds = null)
    : NodeRegistry(connectors, builtInCatalogs, pluginIds, new NodeRegistryOptions
    {
        IncludeCloudIncompatibleCapabilities = true
    });
