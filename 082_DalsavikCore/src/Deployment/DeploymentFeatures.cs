/*
 * Capability flags for a deployment; each flag stays false unless set at initialization.
 */
namespace Dalsavik.Core.Deployment;

public sealed class DeploymentFeatures
{
    public bool Devices { get; init; }
    public bool Discovery { get; init; }
    public bool RuntimeExport { get; init; }
    public bool LocalAi { get; init; }
}
