namespace Dalsavik.Connectors.Infrastructure;

/// <summary>
/// Options controlling which capabilities NodeRegistry includes.
/// </summary>
public sealed class NodeRegistryOptions
{
    /// <summary>
    /// Include capabilities with CloudCompatible=false (e.g. filesystem.write).
    /// </summary>
    public bool IncludeCloudIncompatibleCapabilities { get; set; } = true;
}
