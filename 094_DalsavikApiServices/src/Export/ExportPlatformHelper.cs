namespace Dalsavik.Api.Services.Export;

/// <summary>
/// Maps an <see cref="ExportTargetOs"/> to its .NET RuntimeIdentifier.
/// macOS targets support x64 and arm64; Windows and Linux use x64.
/// </summary>
public static class ExportPlatformHelper
{
    /// <summary>
    /// Anything unrecognised, including null, maps to X64.
    /// </summary>
    public static ExportCpuArchitecture ParseArchitecture(string? raw) =>
        raw?.ToLowerInvariant() switch
        {
            "arm64" or "arm" or "apple-silicon" or "silicon" => ExportCpuArchitecture.Arm64,
            _ => ExportCpuArchitecture.X64
        };

    /// <summary>
    /// The architecture only affects macOS. Windows and every other OS value always get x64.
    /// </summary>
    public static string GetRuntimeIdentifier(ExportTargetOs os, ExportCpuArchitecture arch = ExportCpuArchitecture.X64) =>
        os switch
        {
            ExportTargetOs.Windows => "win-x64",
            ExportTargetOs.MacOs   => arch == ExportCpuArchitecture.Arm64 ? "osx-arm64" : "osx-x64",
            _                      => "linux-x64"
        };
}
