namespace Dalsavik.Runtime.ServiceInstaller;

/// <summary>What an installer needs to register the Runtime as a service.</summary>
public sealed class ServiceInstallParameters
{
    public string ServiceName { get; init; } = "dalsavik-runtime";
    public string DisplayName { get; init; } = "Dalsavik Runtime";
    public string Description { get; init; } = "Dalsavik workflow runtime";
    public string ExecutablePath { get; init; } = "";
    public string WorkingDir { get; init; } = "";
    public string ServiceUser { get; init; } = "";
    public int DashboardPort { get; init; } = 9090;
    public string ShortcutLabel { get; init; } = "Dalsavik Dashboard";
}
