/*
 * On-premises profile: IsCloud is false and every flag in DeploymentFeatures is turned on.
 */
namespace Dalsavik.Core.Deployment;

public sealed class OnPremDeploymentProfile : IDeploymentProfile
{
    public bool IsCloud => false;

    public DeploymentFeatures Features { get; } = new()
    {
        Devices = true,
        Discovery = true,
        RuntimeExport = true,
        LocalAi = true,
    };
}
