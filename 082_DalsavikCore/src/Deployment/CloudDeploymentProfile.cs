/*
 * Cloud profile: IsCloud is true; devices, discovery and local AI are off, while runtime export is
 * on.
 */
namespace Dalsavik.Core.Deployment;

public sealed class CloudDeploymentProfile : IDeploymentProfile
{
    public bool IsCloud => true;

    public DeploymentFeatures Features { get; } = new()
    {
        Devices = false,
        Discovery = false,
        RuntimeExport = true,
        LocalAi = false,
    };
}
