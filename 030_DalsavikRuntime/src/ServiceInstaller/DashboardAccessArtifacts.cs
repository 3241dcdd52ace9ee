namespace Dalsavik.Runtime.ServiceInstaller;

/// <summary>Shortcut files and launcher scripts that open the local dashboard.</summary>
public static class DashboardAccessArtifacts
{
    public static string PreferredLoginUrl(int port) => $"http://127.0.0.1:{port}/login?firstRun=1";

    public static string BuildInternetShortcut(string url) => $"[InternetShortcut]\r\nURL={url}\r\n";

    /// <summary>Drops characters that are invalid in file names; an empty result becomes "Dalsavik Dashboard".</summary>
    public static string SanitizeFileLabel(string label)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat(['<', '>', ':', '"', '/', '\\', '|', '?', '*']).ToHashSet();
        var clean = new string((label ?? "").Where(c => !invalid.Contains(c)).ToArray()).Trim().TrimEnd('.');
        return clean.Length == 0 ? "Dalsavik Dashboard" : clean;
    }

    /// <summary>Opens the URL from bin\logs\dashboard.url (the port actually bound), else the preferred port.</summary>
    public static string BuildOpenDashboardBat(int port) =>
        "@echo off\r\n" +
        "set URL=" + PreferredLoginUrl(port) + "\r\n" +
        "if exist \"%~dp0bin\\logs\\dashboard.url\" set /p URL=<\"%~dp0bin\\logs\\dashboard.url\"\r\n" +
        "start \"\" \"%URL%\"\r\n";

    public static string BuildOpenDashboardSh(int port) =>
        "#!/bin/sh\n" +
        "DIR=\"$(cd \"$(dirname \"$0\")\" && pwd)\"\n" +
        "URL=\"" + PreferredLoginUrl(port) + "\"\n" +
        "[ -f \"$DIR/bin/logs/dashboard.url\" ] && URL=\"$(cat \"$DIR/bin/logs/dashboard.url\")\"\n" +
        "if command -v xdg-open >/dev/null 2>&1; then xdg-open \"$URL\"; elif command -v open >/dev/null 2>&1; then open \"$URL\"; else echo \"$URL\"; fi\n";

    /// <summary>PowerShell functions the install/uninstall scripts call for the desktop shortcut.</summary>
    public static string PowerShellInstallShortcuts(ServiceInstallParameters p)
    {
        var label = SanitizeFileLabel(p.ShortcutLabel).Replace("'", "''");
        return $@"function Install-DalsavikDashboardAccess {{
    param([Parameter(Mandatory=$true)][string]$Url)
    $body = ""[InternetShortcut]`r`nURL=$Url`r`n""
    foreach ($dir in @([Environment]::GetFolderPath('CommonDesktopDirectory'), [Environment]::GetFolderPath('CommonStartMenu'))) {{
        if ($dir) {{ Set-Content -Path (Join-Path $dir '{label}.url') -Value $body -Encoding ASCII }}
    }}
}}
function Open-DalsavikDashboardBrowser {{
    param([Parameter(Mandatory=$true)][string]$Url)
    try {{ Start-Process $Url }} catch {{ Write-Host ""Open $Url in a browser."" }}
}}
function Remove-DalsavikDashboardAccess {{
    foreach ($dir in @([Environment]::GetFolderPath('CommonDesktopDirectory'), [Environment]::GetFolderPath('CommonStartMenu'))) {{
        if ($dir) {{ Remove-Item -Path (Join-Path $dir '{label}.url') -ErrorAction SilentlyContinue }}
    }}
}}
";
    }
}
