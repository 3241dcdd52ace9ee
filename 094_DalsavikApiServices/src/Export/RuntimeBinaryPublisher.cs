/*
 * Finds or produces a self-contained publish of the runtime project for a given OS and CPU
 * architecture, and returns the folder that holds its binary. EnsureRuntimeBinAsync probes
 * candidate folders in a fixed order and takes the first one that has a runtime binary. It then
 * asks IsPublishedBinaryStale whether the project metadata changed since that build. When no
 * usable folder exists and auto-publish is on, it runs dotnet publish under a process-wide gate,
 * retrying on file locks and missing restore data. It then writes a stamp file that later
 * staleness checks compare against.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Dalsavik.Api.Services.Export;

/// <summary>
/// Ensures the agent runtime publish folder is available for Studio ZIP export.
/// Checks <c>Export:RuntimeBinPath</c>, repo <c>runtime-bin/&lt;rid&gt;/</c>, then optional <c>dotnet publish</c>
/// when <c>Export:AutoPublishRuntime</c> is enabled.
/// </summary>
public sealed class RuntimeBinaryPublisher
{
    private readonly IConfiguration _config;
    private readonly ILogger<RuntimeBinaryPublisher> _log;
    /// <summary>
    /// Static with one permit, so every instance in the process shares it and at most one publish
    /// runs at a time; the re-check inside EnsureRuntimeBinAsync depends on this.
    /// </summary>
    private static readonly SemaphoreSlim PublishGate = new(1, 1);
    /// <summary>
    /// WriteExportStamp puts this file in each publish folder, holding the hex hash from
    /// ComputeExportInputStamp, and IsPublishedBinaryStale compares its trimmed text ordinally.
    /// </summary>
    private const string ExportStampFileName = "dalsavik-export.stamp";

    public RuntimeBinaryPublisher(IConfiguration config, ILogger<RuntimeBinaryPublisher> log)
    {
        _config = config;
        _log = log;
    }

    public async Task<string> EnsureRuntimeBinAsync(
        ExportTargetOs targetOs,
        ExportCpuArchitecture arch = ExportCpuArchitecture.X64,
        CancellationToken ct = default)
    {
        // Fast path outside the gate: an existing folder that is not stale is returned at once, so
        // concurrent exports only wait on the gate when a publish may be needed.
        var existing = ResolveExistingBinDirectory(targetOs, arch);
        if (existing is not null && !IsPublishedBinaryStale(existing, targetOs, arch))
            return existing;

        if (existing is not null)
        {
            _log.LogInformation(
                "Runtime binary at {Dir} is older than Runtime/Infrastructure/connector sources — republishing…",
                existing);
        }

        // A folder that exists but is stale is not returned when auto-publish is off; the caller
        // gets this exception instead.
        if (!_config.GetValue("Export:AutoPublishRuntime", false))
        {
            throw new InvalidOperationException(
                "The agent runtime is not available for export on this server. Contact your Dalsavik administrator.");
        }

        await PublishGate.WaitAsync(ct);
        try
        {
            // Checked again after taking the gate, because the previous holder may have just
            // published the same RID; without this, every queued export would republish.
            existing = ResolveExistingBinDirectory(targetOs, arch);
            if (existing is not null && !IsPublishedBinaryStale(existing, targetOs, arch))
                return existing;

            var rid = ExportPlatformHelper.GetRuntimeIdentifier(targetOs, arch);
            // Output goes to the persistent cache folder, which GetCandidateDirectories probes
            // second, after any configured Export:RuntimeBinPath.
            var outDir = GetPublishOutputDirectory(rid);
            var csproj = FindRuntimeProjectPath()
                         ?? throw new InvalidOperationException(
                             "Could not locate Dalsavik.Runtime.csproj. Set Export:RuntimeProjectPath in appsettings.");

            Directory.CreateDirectory(outDir);

            _log.LogInformation(
                "Publishing Dalsavik.Runtime for export (rid={Rid}, output={Dir})…",
                rid, outDir);

            await RunDotnetPublishAsync(csproj, outDir, rid, ct);

            // A zero exit code alone is not enough; the folder must also contain one of the binary
            // names ContainsRuntimeBinary accepts.
            if (!ContainsRuntimeBinary(outDir))
            {
                _log.LogError("Publish finished but runtime binary missing in {Dir}", outDir);
                throw new InvalidOperationException(
                    "Could not prepare the agent package. Try exporting again in a moment.");
            }

            // The stamp is written only after a verified publish, so the next
            // IsPublishedBinaryStale call can take the stamp fast path instead of comparing
            // timestamps.
            WriteExportStamp(outDir, csproj, rid);
            _log.LogInformation("Runtime binary ready at {Dir}", outDir);
            return outDir;
        }
        finally
        {
            // Released in finally so a failed, timed-out or cancelled publish does not leave later
            // exports blocked; a cancelled WaitAsync throws before the try and so never releases.
            PublishGate.Release();
        }
    }

    /// <summary>
    /// Resolved directory for exports only — never engine <c>ProjectStore/_PublishedRuntime</c>
    /// (that folder updates after agent self-update and may lack a flat staging layout).
    /// </summary>
    public string? ResolveExistingBinDirectory(ExportTargetOs targetOs, ExportCpuArchitecture arch = ExportCpuArchitecture.X64)
    {
        // Candidates are yielded lazily, so probing stops at the first folder that holds a binary
        // and later paths are never computed.
        foreach (var candidate in GetCandidateDirectories(targetOs, arch))
        {
            if (ContainsRuntimeBinary(candidate))
                return candidate;
        }

        return null;
    }

    private IEnumerable<string> GetCandidateDirectories(ExportTargetOs targetOs, ExportCpuArchitecture arch)
    {
        var rid = ExportPlatformHelper.GetRuntimeIdentifier(targetOs, arch);
        var baseDir = AppContext.BaseDirectory;
        // An explicit Export:RuntimeBinPath is tried first and used as given, without the RID
        // appended.
        var configured = _config["Export:RuntimeBinPath"];
        if (!string.IsNullOrWhiteSpace(configured))
            yield return Path.GetFullPath(configured);

        // This is the same folder EnsureRuntimeBinAsync publishes into, so a fresh publish is
        // found here on the next call.
        yield return GetPersistentPublishOutputDirectory(rid);
        yield return Path.Combine(baseDir, "runtime-bin", rid);
        // Three levels above the base directory: a base of /app/bin/Debug/net8.0/ with RID
        // linux-x64 gives /app/bin/Debug/net8.0/../../../runtime-bin/linux-x64, which resolves to
        // /app/runtime-bin/linux-x64; this path is returned without GetFullPath normalisation.
        yield return Path.Combine(baseDir, "..", "..", "..", "runtime-bin", rid);
    }

    /// <summary>
    /// Publishing always targets the persistent cache path that candidate probing also checks.
    /// </summary>
    private string GetPublishOutputDirectory(string rid) =>
        GetPersistentPublishOutputDirectory(rid);

    private string GetPersistentPublishOutputDirectory(string rid)
    {
        // Export:RuntimeBinCachePath gets the RID appended, unlike Export:RuntimeBinPath, so one
        // cache root can hold builds for several platforms.
        var configured = _config["Export:RuntimeBinCachePath"];
        if (!string.IsNullOrWhiteSpace(configured))
            return Path.GetFullPath(Path.Combine(configured, rid));

        var proj = FindRuntimeProjectPath();
        if (proj is not null)
        {
            // Two levels up from the csproj: the folder above the Dalsavik.Runtime project folder;
            // artifacts sits one level above that.
            var srcRoot = Path.GetDirectoryName(Path.GetDirectoryName(proj)!);
            if (!string.IsNullOrEmpty(srcRoot))
                return Path.GetFullPath(Path.Combine(srcRoot, "..", "artifacts", "runtime-bin", rid));
        }

        // Last resort when no cache path is configured and the project file cannot be found: a
        // per-user local application data folder.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Dalsavik",
            "runtime-bin",
            rid);
    }

    private string? FindRuntimeProjectPath()
    {
        // A configured project path is used only if that file exists; otherwise the upward search
        // still runs instead of failing.
        var configured = _config["Export:RuntimeProjectPath"];
        if (!string.IsNullOrWhiteSpace(configured))
        {
            var configuredFull = Path.GetFullPath(configured);
            if (File.Exists(configuredFull))
                return configuredFull;
        }

        var dir = AppContext.BaseDirectory;
        // Walks at most ten levels up from the base directory, stopping early at the root where
        // GetDirectoryName returns null; each level looks for the project folder both as a child
        // and as a sibling.
        for (var i = 0; i < 10 && dir != null; i++, dir = Path.GetDirectoryName(dir))
        {
            var candidate = Path.Combine(dir, "Dalsavik.Runtime", "Dalsavik.Runtime.csproj");
            if (File.Exists(candidate))
                return candidate;

            var parentCandidate = Path.Combine(dir, "..", "Dalsavik.Runtime", "Dalsavik.Runtime.csproj");
            if (File.Exists(parentCandidate))
                return Path.GetFullPath(parentCandidate);
        }

        return null;
    }

    private async Task RunDotnetPublishAsync(
        string csproj,
        string outputDir,
        string rid,
        CancellationToken ct)
    {
        var config = _config["Export:PublishConfiguration"] ?? "Release";
        // Clamped to 5–60 minutes: a configured 2 becomes 5, 90 becomes 60, and an unset value
        // gives 15.
        var publishTimeoutMinutes = Math.Clamp(
            _config.GetValue("Export:PublishTimeoutMinutes", 15),
            min: 5,
            max: 60);
        // Linked so that either the caller's token or the timeout cancels the work; the catch
        // below tells them apart by checking only the caller's token. The timeout also covers
        // build-server shutdown and the retry delay.
        using var publishCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        publishCts.CancelAfter(TimeSpan.FromMinutes(publishTimeoutMinutes));
        var publishCt = publishCts.Token;
        // Each element is added to ProcessStartInfo.ArgumentList, so paths with spaces need no
        // manual quoting; the request is a self-contained, untrimmed, multi-file output, and -m:1
        // keeps the build to one node.
        var args = new List<string>
        {
            "publish",
            csproj,
            "-c", config,
            "-o", outputDir,
            "--runtime", rid,
            "--self-contained", "true",
            "-p:PublishSingleFile=false",
            "-p:PublishTrimmed=false",
            "-p:IsPublishable=true",
            "-p:ErrorOnDuplicatePublishOutputFiles=false",
            "-p:UseSharedCompilation=false",
            "-m:1"
        };

        // Restore is skipped only when the assets file already lists a net8.0/<rid> target and
        // Export:PublishNoRestore (default true) allows it; the NETSDK1047 branch below undoes
        // this if the assets file turns out to lack that target.
        var assetsPath = Path.Combine(Path.GetDirectoryName(csproj)!, "obj", "project.assets.json");
        var canSkipRestore = _config.GetValue("Export:PublishNoRestore", true)
                             && AssetsFileHasRuntimeTarget(assetsPath, "net8.0", rid);
        if (canSkipRestore)
            args.Add("--no-restore");

        // Runs before publish so build servers left from earlier builds release their file
        // handles; any failure there is swallowed.
        await TryShutdownBuildServerAsync(publishCt);

        _log.LogInformation(
            "dotnet publish starting (rid={Rid}, timeout={Minutes}m, noRestore={NoRestore})…",
            rid, publishTimeoutMinutes, canSkipRestore);

        try
        {
            // Retries happen in sequence: a file-lock failure gets one retry after 1.5 seconds,
            // and the output that leaves is then checked for NETSDK1047, so one call can run
            // dotnet publish up to three times.
            var (exitCode, output) = await InvokeDotnetAsync(args, publishCt);
            if (exitCode == 0)
                return;

            if (IsFileLockPublishFailure(output))
            {
                _log.LogWarning(
                    "Publish hit a file lock (often a leftover Dalsavik.Runtime.exe). "
                    + "Close that process and retry — Autopublish will retry once.");
                await Task.Delay(1500, publishCt);
                (exitCode, output) = await InvokeDotnetAsync(args, publishCt);
                if (exitCode == 0)
                    return;
            }

            // NETSDK1047 reports that the assets file lacks the target for this RID; dropping
            // --no-restore lets publish restore it. The check needs --no-restore still in args, so
            // this retry runs at most once.
            if (output.Contains("NETSDK1047", StringComparison.Ordinal) && args.Contains("--no-restore"))
            {
                _log.LogWarning(
                    "Publish hit NETSDK1047 with --no-restore; retrying with restore for rid={Rid}.",
                    rid);
                args.Remove("--no-restore");
                (exitCode, output) = await InvokeDotnetAsync(args, publishCt);
                if (exitCode == 0)
                    return;
            }

            _log.LogError("dotnet publish failed (exit {Code}). output: {Out}", exitCode, output);
            // The full output was logged just above; only its last 1500 characters go into this
            // second entry, and neither reaches the exception message.
            var tail = TruncatePublishOutput(output, maxChars: 1500);
            var detail = string.IsNullOrWhiteSpace(tail)
                ? string.Empty
                : Environment.NewLine + Environment.NewLine
                + "Publish output (last 1500 chars):" + Environment.NewLine + tail;
            _log.LogError(
                "Export runtime prepare failed (rid={Rid}).{Detail}",
                rid,
                detail);
            throw new InvalidOperationException(
                "Could not prepare the agent package. Close any previously exported agents that are still running, then try again.");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only a timeout lands here; when the caller's own token was cancelled, the filter
            // fails and the OperationCanceledException propagates unchanged.
            _log.LogError(
                "Export runtime prepare timed out after {Minutes}m (rid={Rid}).",
                publishTimeoutMinutes, rid);
            throw new InvalidOperationException(
                "Preparing the agent package timed out. Close other Studio builds if any are running, then try exporting again.");
        }
    }

    /// <summary>
    /// Matches compiler error CS2012 (cannot open the output file) or English sharing-violation
    /// messages, in any letter case.
    /// </summary>
    private static bool IsFileLockPublishFailure(string output) =>
        output.Contains("CS2012", StringComparison.Ordinal)
        || output.Contains("being used by another process", StringComparison.OrdinalIgnoreCase)
        || output.Contains("The process cannot access the file", StringComparison.OrdinalIgnoreCase);

    // `dotnet build-server shutdown` stops lingering build servers so they release file handles
    // before publishing. Best-effort; failures are ignored.
    private static async Task TryShutdownBuildServerAsync(CancellationToken ct)
    {
        try
        {
            // Capped at 20 seconds so a hung shutdown cannot eat much of the publish timeout it
            // shares.
            using var shortCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            shortCts.CancelAfter(TimeSpan.FromSeconds(20));
            await InvokeDotnetAsync(["build-server", "shutdown"], shortCts.Token);
        }
        catch
        {
            // Intentional: shutdown is cosmetic — publish still runs if it fails.
        }
    }

    private static async Task<(int ExitCode, string Output)> InvokeDotnetAsync(
        List<string> args,
        CancellationToken ct)
    {
        var psi = new System.Diagnostics.ProcessStartInfo
        {
            FileName = "dotnet",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var arg in args)
            psi.ArgumentList.Add(arg);

        using var process = System.Diagnostics.Process.Start(psi)
                            ?? throw new InvalidOperationException("Failed to start dotnet publish.");

        try
        {
            // Both streams are read at the same time and started before the wait for exit, so a
            // child that fills a pipe buffer cannot stall while the parent waits on it.
            var stdoutTask = process.StandardOutput.ReadToEndAsync(ct);
            var stderrTask = process.StandardError.ReadToEndAsync(ct);
            await process.WaitForExitAsync(ct);

            var stdout = await stdoutTask;
            var stderr = await stderrTask;
            // Stdout comes first, then stderr after a newline when stderr is not empty; the retry
            // checks in RunDotnetPublishAsync search this combined text.
            var output = string.IsNullOrEmpty(stderr)
                ? stdout
                : stdout + Environment.NewLine + stderr;

            return (process.ExitCode, output);
        }
        catch (OperationCanceledException)
        {
            try
            {
                // The whole process tree is killed so build nodes the child started do not keep
                // running or holding files; errors from a process that is already exiting are
                // ignored, and the cancellation is rethrown.
                if (!process.HasExited)
                    process.Kill(entireProcessTree: true);
            }
            catch
            {
                // ignore
            }

            throw;
        }
    }

    /// <summary>
    /// True when project.assets.json lists the target RID package graph (restore already ran).
    /// Lets publish skip the NuGet restore phase; publish still compiles.
    /// </summary>
    private static bool AssetsFileHasRuntimeTarget(string assetsPath, string tfm, string rid)
    {
        if (!File.Exists(assetsPath))
            return false;

        try
        {
            var json = File.ReadAllText(assetsPath);
            // Searches for the quoted key, for example "net8.0/linux-x64", as a plain substring
            // rather than parsing the JSON; any read error counts as absent, so restore runs.
            var targetKey = $"\"{tfm}/{rid}\"";
            return json.Contains(targetKey, StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    private static string TruncatePublishOutput(string? text, int maxChars)
    {
        if (string.IsNullOrEmpty(text) || maxChars <= 0)
            return string.Empty;

        // Line endings become \n and the text is trimmed before it is measured; a 4,000-character
        // output becomes "…" followed by its last 1,500 characters.
        var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        if (normalized.Length <= maxChars)
            return normalized;

        var tail = normalized[^maxChars..];
        return "…" + tail;
    }

    internal static bool ContainsRuntimeBinary(string directory)
    {
        if (!Directory.Exists(directory))
            return false;

        // Accepts the managed .dll, an extensionless apphost or a .exe, so a folder counts as
        // published whatever OS it targets.
        return File.Exists(Path.Combine(directory, "Dalsavik.Runtime.dll"))
               || File.Exists(Path.Combine(directory, "Dalsavik.Runtime"))
               || File.Exists(Path.Combine(directory, "Dalsavik.Runtime.exe"));
    }

    /// <summary>
    /// Fast path: stamp file matching project metadata files skips a full source directory scan.
    /// Falls back to timestamps for legacy caches without a stamp.
    /// </summary>
    private bool IsPublishedBinaryStale(string publishedDir, ExportTargetOs targetOs, ExportCpuArchitecture arch)
    {
        // Forcing republish makes every existing folder stale, so with auto-publish on, each
        // export publishes again.
        if (_config.GetValue("Export:ForceRepublishRuntime", false))
            return true;

        // Only the .dll is checked here, so a folder that ContainsRuntimeBinary accepts through
        // the apphost alone is still treated as stale.
        var runtimeDll = Path.Combine(publishedDir, "Dalsavik.Runtime.dll");
        if (!File.Exists(runtimeDll))
            return true;

        var runtimeCsproj = FindRuntimeProjectPath();
        // Without the project sources there is nothing to compare against, so an existing binary
        // is accepted as current.
        if (runtimeCsproj is null)
            return false;

        var rid = ExportPlatformHelper.GetRuntimeIdentifier(targetOs, arch);
        var stampPath = Path.Combine(publishedDir, ExportStampFileName);
        var currentStamp = ComputeExportInputStamp(runtimeCsproj, rid);

        if (File.Exists(stampPath))
        {
            try
            {
                var recorded = File.ReadAllText(stampPath).Trim();
                // A matching stamp normally ends the check: project files with unchanged size and
                // time are taken to mean the build is current, and no .cs file is looked at.
                if (string.Equals(recorded, currentStamp, StringComparison.Ordinal))
                {
                    if (!_config.GetValue("Export:StrictSourceStaleCheck", false))
                        return false;

                    // Opt-in deep check: walk all .cs under Runtime/Infrastructure.
                    var dllUtc = File.GetLastWriteTimeUtc(runtimeDll);
                    // Compares the dll's write time with the newest .cs or project file under the
                    // runtime and Infrastructure folders; connector folders are not scanned here.
                    var latestSourceUtc = GetLatestExportSourceWriteUtc(runtimeCsproj);
                    if (latestSourceUtc <= dllUtc)
                        return false;

                    _log.LogInformation(
                        "Runtime publish stale (strict .cs check): dll={DllTime:u}, latestSource={SrcTime:u}, rid={Rid}",
                        dllUtc, latestSourceUtc, rid);
                    return true;
                }

                _log.LogInformation(
                    "Runtime publish stale (project stamp changed) rid={Rid}.",
                    rid);
                return true;
            }
            catch (Exception ex)
            {
                // An unreadable stamp falls through to the timestamp comparison below rather than
                // forcing a republish.
                _log.LogDebug(ex, "Could not read export stamp at {Path}.", stampPath);
            }
        }

        // Folders with no stamp, or an unreadable one, are judged by write times; if no project
        // file is newer than the dll, a stamp is written so the next check takes the fast path.
        var dllUtcLegacy = File.GetLastWriteTimeUtc(runtimeDll);
        var latestProjectUtc = GetLatestProjectFileWriteUtc(runtimeCsproj);
        if (latestProjectUtc <= dllUtcLegacy)
        {
            WriteExportStamp(publishedDir, runtimeCsproj, rid);
            return false;
        }

        _log.LogInformation(
            "Runtime publish stale (legacy cache, projects newer than dll) rid={Rid}.",
            rid);
        return true;
    }

    private void WriteExportStamp(string publishedDir, string runtimeCsproj, string rid)
    {
        try
        {
            // Hashes the project files as they are when the stamp is written; errors are logged at
            // debug level and ignored, which leaves the next check to the timestamp path.
            var stamp = ComputeExportInputStamp(runtimeCsproj, rid);
            var stampPath = Path.Combine(publishedDir, ExportStampFileName);
            File.WriteAllText(stampPath, stamp);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Could not write export stamp under {Dir}.", publishedDir);
        }
    }

    /// <summary>
    /// Cheap fingerprint: project/metadata files only (not every .cs).
    /// </summary>
    private string ComputeExportInputStamp(string runtimeCsproj, string rid)
    {
        var config = _config["Export:PublishConfiguration"] ?? "Release";
        var sb = new StringBuilder();
        // RID and configuration are part of the fingerprint, so changing
        // Export:PublishConfiguration makes every existing stamp mismatch.
        sb.Append("rid=").Append(rid).Append(';');
        sb.Append("cfg=").Append(config).Append(';');

        // Sorted case-insensitively by full path so enumeration order cannot change the hash; only
        // file name, length and UTC ticks enter the text, for example
        // rid=linux-x64;cfg=Release;App.csproj=2048@638000000000000000;
        foreach (var file in EnumerateStampInputFiles(runtimeCsproj)
                     .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var info = new FileInfo(file);
                sb.Append(Path.GetFileName(file)).Append('=')
                    .Append(info.Length).Append('@')
                    .Append(info.LastWriteTimeUtc.Ticks).Append(';');
            }
            catch
            {
                // FileInfo.Length throws for a file that no longer exists, so recording it as
                // missing keeps the hash computable instead of failing the check.
                sb.Append(Path.GetFileName(file)).Append("=missing;");
            }
        }

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        // SHA-256 gives 32 bytes, written as 64 uppercase hex characters.
        return Convert.ToHexString(hash);
    }

    private static IEnumerable<string> EnumerateStampInputFiles(string runtimeCsproj)
    {
        // The runtime project is always yielded, so ComputeExportInputStamp records it even when
        // reading its details fails.
        yield return runtimeCsproj;

        var runtimeDir = Path.GetDirectoryName(runtimeCsproj)!;
        var srcRoot = Path.GetDirectoryName(runtimeDir)!;

        var runtimeProps = Path.Combine(runtimeDir, "Directory.Build.props");
        if (File.Exists(runtimeProps))
            yield return runtimeProps;

        var corePath = Path.Combine(srcRoot, "Dalsavik.Core", "Dalsavik.Core.csproj");
        if (File.Exists(corePath))
            yield return corePath;

        var infraPath = Path.Combine(srcRoot, "DalsaVik.Infrastructure", "DalsaVik.Infrastructure.csproj");
        if (File.Exists(infraPath))
            yield return infraPath;

        var connectorsDir = Path.Combine(srcRoot, "Dalsavik.Connectors");
        // Without a connectors folder the enumeration ends here; when the folder exists, its props
        // file and every connector project file beneath it at any depth are included.
        if (!Directory.Exists(connectorsDir))
            yield break;

        var connectorsProps = Path.Combine(connectorsDir, "Directory.Build.props");
        if (File.Exists(connectorsProps))
            yield return connectorsProps;

        foreach (var csproj in Directory.EnumerateFiles(connectorsDir, "*.csproj", SearchOption.AllDirectories))
            yield return csproj;
    }

    private static DateTime GetLatestProjectFileWriteUtc(string runtimeCsproj)
    {
        var latest = DateTime.MinValue;
        // The newest write time among the same files the stamp uses; a file whose time cannot be
        // read is skipped.
        foreach (var file in EnumerateStampInputFiles(runtimeCsproj))
        {
            try
            {
                var t = File.GetLastWriteTimeUtc(file);
                if (t > latest)
                    latest = t;
            }
            catch
            {
                // skip
            }
        }

        return latest;
    }

    /// <summary>
    /// Full scan including all .cs files (expensive on large trees — used only when StrictSourceStaleCheck is set).
    /// </summary>
    private static DateTime GetLatestExportSourceWriteUtc(string runtimeCsproj)
    {
        // Only the runtime and Infrastructure project folders are scanned.
        var runtimeDir = Path.GetDirectoryName(runtimeCsproj)!;
        var srcRoot = Path.GetDirectoryName(runtimeDir)!;

        var latest = DateTime.MinValue;
        void Consider(DateTime t)
        {
            if (t > latest) latest = t;
        }

        foreach (var file in EnumerateSourceFiles(runtimeDir, includeAllCs: true))
            Consider(File.GetLastWriteTimeUtc(file));

        var infraDir = Path.Combine(srcRoot, "DalsaVik.Infrastructure");
        if (Directory.Exists(infraDir))
        {
            foreach (var file in EnumerateSourceFiles(infraDir, includeAllCs: true))
                Consider(File.GetLastWriteTimeUtc(file));
        }

        return latest;
    }

    private static IEnumerable<string> EnumerateSourceFiles(string projectDir, bool includeAllCs)
    {
        // Every file is enumerated recursively and then filtered; on a large tree this walk is the
        // cost that StrictSourceStaleCheck opts into.
        foreach (var path in Directory.EnumerateFiles(projectDir, "*.*", SearchOption.AllDirectories))
        {
            var name = Path.GetFileName(path);
            var rel = Path.GetRelativePath(projectDir, path);
            // Excludes build output at any depth: obj/Debug/a.cs and Sub/bin/b.cs are skipped,
            // while binary/c.cs is kept, because each pattern needs a separator right after bin or
            // obj.
            if (rel.StartsWith($"bin{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase)
                || rel.StartsWith($"obj{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase)
                || rel.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase)
                || rel.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
                continue;

            // Project and Directory.Build files are always included; .cs files only when
            // includeAllCs is true.
            if (name.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Directory.Build.props", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Directory.Build.targets", StringComparison.OrdinalIgnoreCase)
                || (includeAllCs && name.EndsWith(".cs", StringComparison.OrdinalIgnoreCase)))
                yield return path;
        }
    }
}
