/*
 * Generates the Windows deployment files for an extracted runtime package as in-memory text: two
 * PowerShell scripts, two batch launchers and a readme, returned by GenerateArtifacts and keyed by
 * file name. Each generator is a pure function of ServiceInstallParameters. Values placed inside
 * PowerShell string literals go through PsQuoted, while the dashboard port is interpolated as it
 * stands. Each batch launcher re-runs itself elevated and then calls the matching .ps1 from its
 * own folder. Both scripts take the package root to be the parent of that folder, so the install\,
 * bin\ and root-manifest layout must stay as it is. The install script hands removal of an earlier
 * registration to uninstall.ps1 when that file is present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Dalsavik.Runtime.Host;

namespace Dalsavik.Runtime.ServiceInstaller
{
    //   Produces:
    //     install.ps1         – PowerShell script to register/start the service
    //     uninstall.ps1       – PowerShell script to stop/remove the service
    //     README-windows.txt – deployment notes
    //     Setup.bat           – double-click installer (requests elevation, runs install.ps1)
    //     Uninstall.bat       – double-click uninstaller (requests elevation, runs uninstall.ps1)
    //
    //   The install script works entirely from the extracted package folder (no copy
    //   to a hidden install directory).

    public sealed class WindowsServiceInstaller : IServiceInstaller
    {
        /// <summary>
        /// A fixed platform key reported through IServiceInstaller; it is always the lowercase
        /// string windows.
        /// </summary>
        public string TargetOs => "windows";

        /// <summary>
        /// Wraps a value in PowerShell double quotes and escapes it with the backtick. The backtick
        /// itself is doubled first, so the backticks added later for quotes and dollar signs are
        /// not doubled again; for example a"b$c becomes "a`"b`$c". Escaping $ stops PowerShell from
        /// expanding variables or subexpressions inside the double-quoted literal. Every other
        /// character passes through unchanged.
        /// </summary>
        private static string PsQuoted(string value) =>
            "\"" + value.Replace("`", "``").Replace("\"", "`\"").Replace("$", "`$") + "\"";

        /// <summary>
        /// Builds a new dictionary on every call, so each artifact is produced fresh from p. The
        /// keys are the file names the scripts use to find each other: install.ps1 calls
        /// uninstall.ps1, and the two .bat files call the two scripts by name. Renaming a key
        /// without changing those references breaks the chain.
        /// </summary>
        public IReadOnlyDictionary<string, string> GenerateArtifacts(ServiceInstallParameters p) => new Dictionary<string, string>
        {
            ["install.ps1"]         = GenerateInstallScript(p),
            ["uninstall.ps1"]       = GenerateUninstallScript(p),
            ["README-windows.txt"]  = GenerateReadme(p),
            ["Setup.bat"]           = GenerateSetupBat(p),
            ["Uninstall.bat"]       = GenerateUninstallBat(p),
        };

        /// <summary>
        /// PowerShell helpers placed unchanged at the top of install.ps1. This is a plain verbatim
        /// string, not an interpolated one, so its braces are written single. The first loop turns
        /// inheritance back on for each existing folder. The second loop grants $usersSid and
        /// $authSid read-and-execute on the work and bin folders. The logs folder is created if
        /// absent and gets full control for $systemSid and $adminSid, plus read for the two user
        /// groups. All of these rules inherit to child folders and files. The manifest helper calls
        /// icacls on each manifest that exists, removes its inherited rules and grants full control
        /// only to SYSTEM and Administrators.
        /// </summary>
        private static string WindowsLogAclFunctions => @"function Set-DalsavikOperatorLogAccess {
    param(
        [Parameter(Mandatory=$true)][string]$WorkDir,
        [Parameter(Mandatory=$true)][string]$BinDir,
        [Parameter(Mandatory=$true)][string]$LogsDir
    )
    New-Item -ItemType Directory -Path $LogsDir -Force | Out-Null
    $usersSid = New-Object System.Security.Principal.SecurityIdentifier('S-1-5-32-545')
    $authSid = New-Object System.Security.Principal.SecurityIdentifier('S-1-5-11')
    $systemSid = New-Object System.Security.Principal.SecurityIdentifier('S-1-5-18')
    $adminSid = New-Object System.Security.Principal.SecurityIdentifier('S-1-5-32-544')
    $traverse = [System.Security.AccessControl.FileSystemRights]::ReadAndExecute
    $read = [System.Security.AccessControl.FileSystemRights]::Read
    $full = [System.Security.AccessControl.FileSystemRights]::FullControl
    $inherit = [System.Security.AccessControl.InheritanceFlags]::ContainerInherit -bor [System.Security.AccessControl.InheritanceFlags]::ObjectInherit
    foreach ($dir in @($WorkDir, $BinDir, $LogsDir)) {
        if (-not (Test-Path $dir)) { continue }
        $acl = Get-Acl $dir
        $acl.SetAccessRuleProtection($false, $true)
        Set-Acl $dir $acl
    }
    foreach ($dir in @($WorkDir, $BinDir)) {
        if (-not (Test-Path $dir)) { continue }
        $acl = Get-Acl $dir
        $acl.AddAccessRule((New-Object System.Security.AccessControl.FileSystemAccessRule($usersSid, $traverse, $inherit, 'None', 'Allow')))
        $acl.AddAccessRule((New-Object System.Security.AccessControl.FileSystemAccessRule($authSid, $traverse, $inherit, 'None', 'Allow')))
        Set-Acl $dir $acl
    }
    $logsAcl = Get-Acl $LogsDir
    $logsAcl.AddAccessRule((New-Object System.Security.AccessControl.FileSystemAccessRule($systemSid, $full, $inherit, 'None', 'Allow')))
    $logsAcl.AddAccessRule((New-Object System.Security.AccessControl.FileSystemAccessRule($adminSid, $full, $inherit, 'None', 'Allow')))
    $logsAcl.AddAccessRule((New-Object System.Security.AccessControl.FileSystemAccessRule($usersSid, $read, $inherit, 'None', 'Allow')))
    $logsAcl.AddAccessRule((New-Object System.Security.AccessControl.FileSystemAccessRule($authSid, $read, $inherit, 'None', 'Allow')))
    Set-Acl $LogsDir $logsAcl
}

function Protect-DalsavikManifestFiles {
    param([string[]]$ManifestPaths)
    foreach ($mf in $ManifestPaths) {
        if (Test-Path $mf) {
            icacls $mf /inheritance:r /grant:r SYSTEM:F Administrators:F 2>$null | Out-Null
        }
    }
}

";

        /// <summary>
        /// An interpolated verbatim string, so PowerShell braces are written doubled and quotes as
        /// two double quotes. The helper functions come first because the body calls them. The
        /// steps run in order: check the bundled executable, remove any registration with the same
        /// name, ensure a manifest at the package root (copying from config\ if needed), set ACLs,
        /// create an auto-start service, start it, then reapply ACLs to any new logs. The service
        /// command gets --manifest only when a manifest exists. Failure actions restart after 60,
        /// 120, then 300 s, and the failure count resets after 86400 s. Dashboard polling tries
        /// /api/runtime/info up to 15 times.
        /// </summary>
        private static string GenerateInstallScript(ServiceInstallParameters p) => $@"# Dalsavik Runtime — Windows Service Installer
# Run this script as Administrator.

#Requires -RunAsAdministrator

{WindowsLogAclFunctions}
{DashboardInstallUrlHelper.PowerShellResolveFunction(p.DashboardPort)}
{DashboardAccessArtifacts.PowerShellInstallShortcuts(p)}
$ServiceName = {PsQuoted(p.ServiceName)}
$DisplayName = {PsQuoted(p.DisplayName)}
$Description = {PsQuoted(p.Description)}

# Install in-place: service runs from the folder where the client extracted the zip.
$SrcRoot = Split-Path -Parent $PSScriptRoot
$WorkDir = $SrcRoot
$BinPath = Join-Path $WorkDir ""bin\Dalsavik.Runtime.exe""
$LogsDir = Join-Path (Split-Path $BinPath -Parent) ""logs""

# ---- Verify bundled self-contained runtime --------------------------------
$RuntimeExe = $BinPath
if (-not (Test-Path $RuntimeExe)) {{
    Write-Host ''
    Write-Host 'ERROR: Self-contained runtime not found at bin\Dalsavik.Runtime.exe' -ForegroundColor Red
    Write-Host '  Re-export from Dalsavik or rebuild the runtime binary for this platform.' -ForegroundColor Red
    exit 1
}}
Write-Host ""  Self-contained runtime found: $RuntimeExe"" -ForegroundColor Green
# -------------------------------------------------------------------------

Write-Host ""Installing Dalsavik Runtime service: $ServiceName""

# ── Step 1: Remove previous service registration (same folder, in-place) ─
$UninstallScript = Join-Path $PSScriptRoot 'uninstall.ps1'
if (Get-Service -Name $ServiceName -ErrorAction SilentlyContinue) {{
    Write-Host ""  Existing service found — stopping and removing registration...""
    if (Test-Path $UninstallScript) {{ & $UninstallScript }} else {{
        Stop-Service -Name $ServiceName -Force -ErrorAction SilentlyContinue
        sc.exe delete $ServiceName | Out-Null
    }}
    Start-Sleep -Seconds 2
}} else {{
    Write-Host ""  No previous service registration found.""
}}

Write-Host ""  Installation folder: $WorkDir""
Write-Host ""  Agent executable:    $BinPath""
Write-Host ""  Log folder:          $LogsDir""

# ── Verify workflow manifest present ───────────────────────────────────────
$ManifestRoot = Join-Path $WorkDir 'runtime-manifest.nodpkg'
$BundleRoot = Join-Path $WorkDir 'runtime-bundle-manifest.nodpkg'
$ManifestConfig = Join-Path $WorkDir 'config\runtime-manifest.nodpkg'
$BundleConfig = Join-Path $WorkDir 'config\runtime-bundle-manifest.nodpkg'
if (-not (Test-Path $ManifestRoot) -and -not (Test-Path $BundleRoot)) {{
    if (Test-Path $ManifestConfig) {{ Copy-Item $ManifestConfig $ManifestRoot -Force }}
    elseif (Test-Path $BundleConfig) {{ Copy-Item $BundleConfig $BundleRoot -Force }}
}}
if (-not (Test-Path $ManifestRoot) -and -not (Test-Path $BundleRoot)) {{
    Write-Host ''
    Write-Host 'ERROR: Workflow package file is missing. Re-export from Dalsavik Studio.' -ForegroundColor Red
    exit 1
}}

# ── Step 3: Log folder permissions (automatic, no extra steps) ───────────
$BinDir = Split-Path $BinPath -Parent
Write-Host ""  Configuring log folder permissions...""
try {{
    Set-DalsavikOperatorLogAccess -WorkDir $WorkDir -BinDir $BinDir -LogsDir $LogsDir
    Protect-DalsavikManifestFiles -ManifestPaths @($ManifestRoot, $BundleRoot, $ManifestConfig, $BundleConfig)
}} catch {{
    Write-Host ""  ERROR: Could not configure log folder permissions: $($_.Exception.Message)"" -ForegroundColor Red
    exit 1
}}

# ── Step 4: Register Windows Service ─────────────────────────────────────
Write-Host ""  Registering service...""
$ManifestPath = Join-Path $WorkDir 'runtime-manifest.nodpkg'
if (-not (Test-Path $ManifestPath)) {{
    $ManifestPath = Join-Path $WorkDir 'runtime-bundle-manifest.nodpkg'
}}
$BinArgs = if (Test-Path $ManifestPath) {{ ""`""$BinPath`"" --manifest `""$ManifestPath`"""" }} else {{ ""`""$BinPath`"""" }}
sc.exe create $ServiceName binPath= $BinArgs start= auto DisplayName= ""`""$DisplayName`""""
sc.exe description $ServiceName ""$Description""
sc.exe failure $ServiceName reset= 86400 actions= restart/60000/restart/120000/restart/300000

Write-Host ""  Setting service working directory...""
$regPath = ""HKLM:\SYSTEM\CurrentControlSet\Services\$ServiceName""
New-ItemProperty -Path $regPath -Name AppDirectory -Value $WorkDir -PropertyType String -Force | Out-Null
Write-Host ""  Dashboard port: prefers {p.DashboardPort}, auto-fallback if busy (see bin\logs\runtime-*.log)."" -ForegroundColor DarkGray

# ── Step 5: Start the service ─────────────────────────────────────────────
Write-Host ""  Starting service...""
try {{
    Start-Service -Name $ServiceName -ErrorAction Stop
}} catch {{
    Write-Host ""  ERROR: Start-Service failed: $($_.Exception.Message)"" -ForegroundColor Red
    Write-Host ""  Check Windows Event Viewer -> Application for 'Dalsavik.Runtime' (.NET Runtime)."" -ForegroundColor Yellow
    Write-Host ""  Or run manually to see the crash:"" -ForegroundColor Yellow
    Write-Host ""    & '$BinPath' --manifest '$ManifestPath'"" -ForegroundColor Cyan
    if (Test-Path $LogsDir) {{
      $latest = Get-ChildItem $LogsDir -Filter 'runtime-*.log' -ErrorAction SilentlyContinue | Sort-Object LastWriteTime -Descending | Select-Object -First 1
      if ($latest) {{ Write-Host ""  Last log: $($latest.FullName)"" -ForegroundColor Yellow; Get-Content $latest.FullName -Tail 40 -ErrorAction SilentlyContinue }}
    }}
    exit 1
}}
# Re-apply after service creates log files (also repairs ACL from older Dalsavik installs)
try {{ Set-DalsavikOperatorLogAccess -WorkDir $WorkDir -BinDir $BinDir -LogsDir $LogsDir }} catch {{ }}
Start-Sleep -Seconds 5
$svcCheck = Get-Service -Name $ServiceName -ErrorAction SilentlyContinue
if (-not $svcCheck -or $svcCheck.Status -ne 'Running') {{
    Write-Host ""  ERROR: Service is not running (status: $($svcCheck.Status))."" -ForegroundColor Red
    Write-Host ""  Common cause: all candidate ports around {p.DashboardPort} are in use."" -ForegroundColor Yellow
    Write-Host ""  The runtime tries {p.DashboardPort}, then +1..+30, then 19090/29090/39090/49100+."" -ForegroundColor Yellow
    Write-Host ""  Logs (if created): $LogsDir"" -ForegroundColor Yellow
    exit 1
}}
Write-Host """"
Write-Host ""Service installed and started successfully."" -ForegroundColor Green
$DashboardUrl = $null
for ($attempt = 0; $attempt -lt 15; $attempt++) {{
    $DashboardUrl = Get-DalsavikDashboardLoginUrl -PreferredPort {p.DashboardPort}
    try {{
        $port = {p.DashboardPort}
        if ($DashboardUrl -match '://127\.0\.0\.1:([0-9]+)/') {{ $port = [int]$Matches[1] }}
        $null = Invoke-WebRequest -Uri ""http://127.0.0.1:$port/api/runtime/info"" -UseBasicParsing -TimeoutSec 2
        break
    }} catch {{
        Start-Sleep -Seconds 2
        $DashboardUrl = $null
    }}
}}
if (-not $DashboardUrl) {{
    $DashboardUrl = Get-DalsavikDashboardLoginUrl -PreferredPort {p.DashboardPort}
}}
Write-Host """"
Write-Host ""  NEXT STEP — open the dashboard and sign in (or create an account):"" -ForegroundColor Yellow
Write-Host ""  $DashboardUrl"" -ForegroundColor Cyan
Write-Host ""  For remote monitoring, pair the agent at /pair after sign-in."" -ForegroundColor DarkGray
Write-Host ""  (If the port changed, check bin\logs\runtime-*.log)"" -ForegroundColor DarkGray
try {{ Install-DalsavikDashboardAccess -Url $DashboardUrl }} catch {{ }}
Open-DalsavikDashboardBrowser -Url $DashboardUrl
Write-Host ""Dashboard: http://127.0.0.1:{p.DashboardPort} (or next free port — see logs/runtime-*.log)""
Write-Host ""Agent logs: $LogsDir\agent-heartbeat.log"" -ForegroundColor Cyan
Write-Host ""Install log:  $LogsDir\install.log"" -ForegroundColor Cyan
Write-Host ""Use 'Get-Service $ServiceName' to check status.""
# Write install transcript beside runtime logs
try {{ ""installedAt=$(Get-Date -Format o)`nservice=$ServiceName`nworkDir=$WorkDir`nlogs=$LogsDir"" | Set-Content -Path (Join-Path $LogsDir 'install.log') -Encoding UTF8 }} catch {{ }}
";

        /// <summary>
        /// CRLF-terminated batch text. p is unused, so the output is the same for every package. cd
        /// /d "%~dp0" sets the working folder to install\ even when the file is launched from
        /// elsewhere. net session succeeds only in an elevated prompt, so an elevated run goes
        /// straight to :do_install. Otherwise the file relaunches itself through Start-Process
        /// -Verb RunAs with the argument elevated, which the first check uses to skip asking again.
        /// -Wait holds this window until the elevated copy finishes. install.ps1 runs with
        /// -ExecutionPolicy Bypass, and any nonzero exit from it prints the failure message and
        /// pauses. On success it opens Open-Dashboard.bat, or else Open Dashboard.url, from the
        /// package root.
        /// </summary>
        private static string GenerateSetupBat(ServiceInstallParameters p) =>
            "@echo off\r\n" +
            ":: Dalsavik Runtime — Quick Install (double-click from install\\ folder)\r\n" +
            "\r\n" +
            "cd /d \"%~dp0\"\r\n" +
            "\r\n" +
            "if /i \"%~1\"==\"elevated\" goto :do_install\r\n" +
            "\r\n" +
            "net session >nul 2>&1\r\n" +
            "if %errorlevel%==0 goto :do_install\r\n" +
            "\r\n" +
            "echo Requesting Administrator access (UAC prompt will appear)...\r\n" +
            "powershell.exe -NoProfile -Command \"Start-Process -FilePath '%~f0' -ArgumentList 'elevated' -Verb RunAs -Wait\"\r\n" +
            "if errorlevel 1 (\r\n" +
            "    echo.\r\n" +
            "    echo Installation cancelled or failed (UAC denied or error).\r\n" +
            "    pause\r\n" +
            "    exit /b 1\r\n" +
            ")\r\n" +
            "exit /b 0\r\n" +
            "\r\n" +
            ":do_install\r\n" +
            "echo Running installation as Administrator...\r\n" +
            "powershell.exe -ExecutionPolicy Bypass -NoProfile -File \"%~dp0install.ps1\"\r\n" +
            "if errorlevel 1 (\r\n" +
            "    echo.\r\n" +
            "    echo Installation FAILED. See messages above.\r\n" +
            "    pause\r\n" +
            "    exit /b 1\r\n" +
            ")\r\n" +
            "\r\n" +
            "echo.\r\n" +
            "echo Done. The Dalsavik Runtime service is now running.\r\n" +
            "echo Dashboard: Desktop / Start Menu shortcut, or Open-Dashboard.bat in the package folder.\r\n" +
            "echo Sign in or create an account, then pair at /pair for cloud monitoring.\r\n" +
            "echo Agent logs: %~dp0..\\bin\\logs\\agent-heartbeat.log\r\n" +
            "echo Opening the agent dashboard in your browser...\r\n" +
            "if exist \"%~dp0..\\Open-Dashboard.bat\" (\r\n" +
            "  start \"\" \"%~dp0..\\Open-Dashboard.bat\"\r\n" +
            ") else if exist \"%~dp0..\\Open Dashboard.url\" (\r\n" +
            "  start \"\" \"%~dp0..\\Open Dashboard.url\"\r\n" +
            ")\r\n" +
            "pause\r\n" +
            "exit /b 0\r\n";

        /// <summary>
        /// Uses the same elevation pattern as Setup.bat, with the same elevated marker and net
        /// session check. It runs uninstall.ps1 without -CleanInstallDir, so this path never asks
        /// for package files to be removed. p is unused here as well. The success messages print
        /// %~dp0.., which is the package root, because this file sits one level below it in
        /// install\.
        /// </summary>
        private static string GenerateUninstallBat(ServiceInstallParameters p) =>
            "@echo off\r\n" +
            ":: Dalsavik Runtime — Quick Uninstall (double-click from install\\ folder)\r\n" +
            ":: Stops and removes the Windows Service. Package files stay on disk.\r\n" +
            "\r\n" +
            "cd /d \"%~dp0\"\r\n" +
            "\r\n" +
            "if /i \"%~1\"==\"elevated\" goto :do_uninstall\r\n" +
            "\r\n" +
            "net session >nul 2>&1\r\n" +
            "if %errorlevel%==0 goto :do_uninstall\r\n" +
            "\r\n" +
            "echo Requesting Administrator access (UAC prompt will appear)...\r\n" +
            "powershell.exe -NoProfile -Command \"Start-Process -FilePath '%~f0' -ArgumentList 'elevated' -Verb RunAs -Wait\"\r\n" +
            "if errorlevel 1 (\r\n" +
            "    echo.\r\n" +
            "    echo Uninstall cancelled or failed (UAC denied or error).\r\n" +
            "    pause\r\n" +
            "    exit /b 1\r\n" +
            ")\r\n" +
            "exit /b 0\r\n" +
            "\r\n" +
            ":do_uninstall\r\n" +
            "echo Uninstalling Dalsavik Runtime service as Administrator...\r\n" +
            "powershell.exe -ExecutionPolicy Bypass -NoProfile -File \"%~dp0uninstall.ps1\"\r\n" +
            "if errorlevel 1 (\r\n" +
            "    echo.\r\n" +
            "    echo Uninstall FAILED. See messages above.\r\n" +
            "    pause\r\n" +
            "    exit /b 1\r\n" +
            ")\r\n" +
            "\r\n" +
            "echo.\r\n" +
            "echo Done. The Windows Service was stopped and removed.\r\n" +
            "echo Package files remain in: %~dp0..\r\n" +
            "echo You can delete that folder manually if you no longer need the agent.\r\n" +
            "pause\r\n" +
            "exit /b 0\r\n";

        /// <summary>
        /// Waits up to 30 s for the service to stop before deleting it, then up to 30 s more for
        /// the registration to go away, because sc.exe delete only marks the service for removal
        /// while handles are still open. Any Dalsavik.Runtime process still running from this
        /// package folder is then killed, so files are not left locked. -CleanInstallDir is
        /// accepted but only warns, since the files belong to the in-place install.
        /// </summary>
        private static string GenerateUninstallScript(ServiceInstallParameters p) =>
            $@"# Dalsavik Runtime — Windows Service Uninstaller
# Run this script as Administrator.

#Requires -RunAsAdministrator

param(
    [switch]$CleanInstallDir
)

$ServiceName = {PsQuoted(p.ServiceName)}
$WorkDir = Split-Path -Parent $PSScriptRoot
$BinPath = Join-Path $WorkDir ""bin\Dalsavik.Runtime.exe""
{DashboardAccessArtifacts.PowerShellInstallShortcuts(p)}Write-Host ""Uninstalling Dalsavik Runtime service: $ServiceName""

try {{ Remove-DalsavikDashboardAccess }} catch {{ }}

if (Get-Service -Name $ServiceName -ErrorAction SilentlyContinue) {{
    Write-Host ""  Stopping service...""
    Stop-Service -Name $ServiceName -Force -ErrorAction SilentlyContinue
    $deadline = (Get-Date).AddSeconds(30)
    do {{
        $svc = Get-Service -Name $ServiceName -ErrorAction SilentlyContinue
        if (-not $svc -or $svc.Status -eq 'Stopped') {{ break }}
        Start-Sleep -Seconds 1
    }} while ((Get-Date) -lt $deadline)
    Write-Host ""  Removing service registration...""
    sc.exe delete $ServiceName | Out-Null
    $deadline = (Get-Date).AddSeconds(30)
    while ((Get-Service -Name $ServiceName -ErrorAction SilentlyContinue) -and (Get-Date) -lt $deadline) {{
        Start-Sleep -Seconds 1
    }}
}} else {{
    Write-Host ""  Service not registered.""
}}

$runtimeExe = $BinPath
$leftover = Get-Process -Name 'Dalsavik.Runtime' -ErrorAction SilentlyContinue | Where-Object {{
    $_.Path -and ($_.Path -eq $runtimeExe -or $_.Path -like ""$WorkDir*"")
}}
if ($leftover) {{
    Write-Host ""  Terminating leftover runtime process...""
    $leftover | Stop-Process -Force -ErrorAction SilentlyContinue
    Start-Sleep -Seconds 2
}}

if ($CleanInstallDir) {{
    Write-Host ""  -CleanInstallDir ignored — in-place install keeps files in $WorkDir"" -ForegroundColor Yellow
}}

Write-Host ""Done.""
";

        /// <summary>
        /// Plain-text notes that interpolate only the service name, the display name and the
        /// dashboard port. It contains no braces, so the interpolated string needs no doubling. The
        /// layout it describes matches what the scripts assume: launchers in install\, the
        /// executable in bin\, and logs in bin\logs\. None of the generated scripts read this file.
        /// </summary>
        private static string GenerateReadme(ServiceInstallParameters p) =>
$@"Dalsavik Runtime — Windows Deployment Instructions
====================================================

Service name  : {p.ServiceName}
Display name  : {p.DisplayName}

Prerequisites
-------------
- Windows 10 / Server 2019 or later
- No .NET install required — the package includes a self-contained runtime in bin/

Installation (one-click)
------------------------
1. Extract the zip archive anywhere on the client machine, e.g.:
       D:\DalsavikAgents\my-workflow\

2. Open the install\ subfolder inside the extracted package.
   Right-click Setup.bat → Run as administrator.

   The script:
     - Registers a Windows Service that runs from the extracted folder (in-place)
     - Does NOT copy files to C:\Services or another hidden path
     - Starts the agent from bin\Dalsavik.Runtime.exe

3. The agent appears in the Dalsavik cloud/on-prem dashboard within ~30 s.
   Reopen anytime via:
     - Desktop / Start Menu shortcut (created at install)
     - Same shortcut in the package root and bin\ (kept if Desktop icon is deleted)
     - Open-Dashboard.bat or Open Dashboard.url in the package folder
     - bin\logs\dashboard.url

   PowerShell alternative (Run as Administrator):
       cd path\to\extracted-package\install
       powershell -ExecutionPolicy Bypass -File .\install.ps1

Logs
----
All log files are written next to the executable:
       <extracted-folder>\bin\logs\
       runtime-YYYYMMDD.log
       agent-heartbeat.log
       agent-info.txt

After install, your browser opens the dashboard sign-in page automatically.
If it does not, open:
    http://localhost:{p.DashboardPort}/login?firstRun=1

Sign in or create an account (/register). For cloud/on-prem monitoring,
pair the agent at /pair after sign-in.

The dashboard shows workflow status, recent runs, step-level activity
and a rolling log tail.  Manual runs and dry-runs can be triggered from
the dashboard.

To change the dashboard port, set the ASPNETCORE_URLS environment variable
on the service (already set to http://localhost:{p.DashboardPort} by the
install script), or add a Runtime:DashboardPort key to appsettings.json.

Service Management
------------------
  Start  : Start-Service {p.ServiceName}
  Stop   : Stop-Service  {p.ServiceName}
  Status : Get-Service   {p.ServiceName}

Uninstallation (one-click)
--------------------------
1. Open the install\ subfolder.
   Right-click Uninstall.bat → Run as administrator
   (or double-click — it will request UAC elevation).

2. The script stops the Windows Service and removes its registration.
   Package files stay on disk; delete the extracted folder manually if desired.

   PowerShell alternative (Run as Administrator):
       cd path\to\extracted-package\install
       powershell -ExecutionPolicy Bypass -File .\uninstall.ps1";
    }
}
