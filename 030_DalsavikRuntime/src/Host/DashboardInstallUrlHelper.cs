namespace Dalsavik.Runtime.Host;

/// <summary>PowerShell helper that finds the dashboard URL the installed service really uses.</summary>
public static class DashboardInstallUrlHelper
{
    /// <summary>
    /// Defines <c>Get-DalsavikDashboardLoginUrl -PreferredPort</c>: reads bin\logs\dashboard.url
    /// (written at startup with the bound port), else the preferred port's login page.
    /// </summary>
    public static string PowerShellResolveFunction(int port) => $@"function Get-DalsavikDashboardLoginUrl {{
    param([int]$PreferredPort = {port})
    $root = Split-Path -Parent $PSScriptRoot
    foreach ($candidate in @((Join-Path $root 'bin\logs\dashboard.url'), (Join-Path $root 'logs\dashboard.url'))) {{
        if (Test-Path $candidate) {{
            $url = (Get-Content -Path $candidate -Raw).Trim()
            if ($url) {{ return $url }}
        }}
    }}
    return ""http://127.0.0.1:$PreferredPort/login?firstRun=1""
}}
";
}
