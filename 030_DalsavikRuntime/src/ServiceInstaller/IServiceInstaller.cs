/*
 * Generates a string-to-string map of install artifacts for the operating system named by
 * TargetOs.
 */
namespace Dalsavik.Runtime.ServiceInstaller;

public interface IServiceInstaller
{
    string TargetOs { get; }
    IReadOnlyDictionary<string, string> GenerateArtifacts(ServiceInstallParameters parameters);
}
