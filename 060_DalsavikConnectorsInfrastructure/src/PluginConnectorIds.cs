using System.Collections.Generic;

namespace Dalsavik.Connectors.Infrastructure;

/// <summary>
/// Marker set that identifies which ConnectorIds arrived outside the
/// compiled-in default set — i.e. plugin-contributed connectors.
///
/// <para>Consumed by <see cref="NodeRegistry"/> to stamp
/// <see cref="Dalsavik.Core.Connectors.NodeDefinition.IsCustom"/> in a
/// single place.</para>
/// </summary>
public class PluginConnectorIds
{
    /// <summary>
    /// Each id here marks a connector as plugin-contributed, and NodeRegistry sets IsCustom from
    /// it. The registry reads the set without copying it.
    /// </summary>
    public IReadOnlySet<string> Ids { get; }

    public PluginConnectorIds(IReadOnlySet<string> ids)
    {
        Ids = ids;
    }
}
