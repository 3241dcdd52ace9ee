namespace Dalsavik.Core.Deployment;

/// <summary>
/// Deployment/runtime-location behaviour injected into
/// Dalsavik.Core at application startup.
/// </summary>
public interface IDeploymentProfile
{
    /// <summary>True only for the dedicated Cloud host/runtime profile.</summary>
    bool IsCloud { get; }

    /// <summary>Feature gates for this deployment.</summary>
    DeploymentFeatures Features { get; }
}
