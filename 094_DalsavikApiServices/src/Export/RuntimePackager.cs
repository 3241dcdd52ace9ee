/*
 * Packs one workflow, or a bundle of workflows, into an in-memory ZIP that an operator unpacks and
 * installs as an OS service. Both public builders follow the same path. They derive service
 * install parameters, serialize the manifest and reject short output, then encrypt it and write it
 * twice. Next come installer scripts, a generated preflight script, a quick-start README,
 * dashboard shortcuts, an optional warnings file, runtime binaries or a placeholder, and plugin
 * DLLs. Once the archive is disposed, the stream is read back to confirm both manifest copies
 * before it is rewound and returned. Runtime connector files pass through an allow-list built from
 * the selected modules, host-required assemblies and deps.json dependencies.
 */
using System.IO.Compression;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Dalsavik.Connector.Security;
using Dalsavik.Runtime.Security;
using Dalsavik.Runtime.ServiceInstaller;

namespace Dalsavik.Api.Services.Export;

/// <summary>
/// Builds a ZIP package containing everything needed to run a workflow as a standalone
/// service.
///
/// Package layout:
///   runtime-manifest.nodpkg          — encrypted workflow package (copy under config/)
///   install/                         — OS service install/uninstall scripts
///   bin/                             — runtime binaries (or a README if not available)
///   plugins/custom/                  — custom plugin DLLs (if any)
///   preflight.ps1 / preflight.sh     — environment check script
///   README-quickstart.txt            — step-by-step first-run instructions
///   WARNINGS.txt                     — infrastructure warnings (if any)
///   dashboard shortcuts              — helpers to open the local dashboard
/// </summary>
public sealed class RuntimePackager
{
    /// <summary>
    /// Used only to log whether runtime binaries and plugin DLLs went into a package. Every other
    /// helper is static, so calls share no state beyond this logger.
    /// </summary>
    private readonly ILogger<RuntimePackager> _log;

    public RuntimePackager(ILogger<RuntimePackager> log) => _log = log;

    /// <summary>
    /// Builds a ready-to-ship export ZIP archive asynchronously.
    /// </summary>
    /// <param name="manifest">Complete single-workflow deployment manifest.</param>
    /// <param name="targetOs">Target operating system selected by the operator.</param>
    /// <param name="runtimeBinDirectory">Optional path to native runtime binaries.</param>
    /// <param name="pluginDirectory">Optional directory containing custom plugin DLLs.</param>
    /// <param name="pluginDllPaths">Specific plugin DLL paths to bundle.</param>
    /// <param name="runtimeAppsettings">Optional runtime appsettings patch.</param>
    /// <returns>A memory stream containing the complete ZIP archive.</returns>
    /// <exception cref="InvalidOperationException">Thrown when the manifest serialization produces invalid output.</exception>
    public async Task<MemoryStream> CreatePackageAsync(
        ExportManifest manifest,
        ExportTargetOs targetOs,
        string         runtimeBinDirectory,
        string?        pluginDirectory    = null,
        IReadOnlyList<string>? pluginDllPaths = null,
        RuntimeExportedAppsettings? runtimeAppsettings = null,
        IReadOnlySet<string>? connectorModules = null)
    {
        // Computed first because the installer artifacts, preflight script, README and dashboard
        // helpers all read the same service name, paths, port and shortcut label from these
        // parameters.
        var parameters = BuildInstallParameters(manifest, targetOs);
        // The serialized JSON is the plaintext that gets encrypted. It is checked before the
        // MemoryStream exists, so a bad manifest throws without any archive being started.
        var json = manifest.Serialize();

        // Whitespace-only output and anything shorter than 32 characters are both rejected. For
        // example, a serializer returning "{}" (2 characters) fails here with
        // InvalidOperationException.
        if (string.IsNullOrWhiteSpace(json) || json.Length < 32)
            throw new InvalidOperationException("Export manifest serialization produced empty output.");

        // The returned stream is owned by the caller and is not disposed here. leaveOpen on the
        // archive keeps it usable after the archive's using block ends.
        var ms = new MemoryStream();
        // In Create mode a ZipArchive writes its central directory only when disposed, so this
        // block must close before the stream can be read back by EnsureManifestInPackage or handed
        // to the caller.
        using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            // Written first, so the encrypted manifest and its config/ copy are the first entries
            // in the archive.
            await AddEncryptedManifestAsync(archive, "runtime-manifest.nodpkg", json);

            // install/ folder — all OS service scripts
            var installer = SelectInstaller(targetOs);
            // Each installer returns file-name and content pairs, which are placed under install/
            // as text entries without renaming.
            var installArtifacts = installer.GenerateArtifacts(parameters);
            foreach (var (fileName, content) in installArtifacts)
                await AddTextEntryAsync(archive, "install/" + fileName, content);

            // preflight script
            var preflight = targetOs == ExportTargetOs.Windows
                ? BuildPreflightWindows(manifest, parameters)
                : BuildPreflightUnix(manifest, parameters, targetOs);

            // Windows gets a PowerShell script. Linux and macOS share the bash file name, and the
            // OS-specific port check is chosen inside BuildPreflightUnix.
            var preflightFile = targetOs == ExportTargetOs.Windows ? "preflight.ps1" : "preflight.sh";
            await AddTextEntryAsync(archive, preflightFile, preflight);

            // README
            await AddTextEntryAsync(archive, "README-quickstart.txt",
                BuildQuickstartReadme(manifest, targetOs, parameters, runtimeAppsettings));
            // The shortcuts are added before bin/ is filled, so the labeled .url inside bin/
            // precedes the runtime files in entry order.
            await AddDashboardAccessHelpersAsync(archive, targetOs, parameters);

            // Warnings file (only if there are warnings)
            if (manifest.Warnings.Count > 0)
                await AddTextEntryAsync(archive, "WARNINGS.txt", BuildWarningsFile(manifest));

            // runtime binaries (include if available)
            if (!string.IsNullOrWhiteSpace(runtimeBinDirectory)
                && Directory.Exists(runtimeBinDirectory))
            {
                // When connectorModules is null every file in the directory is copied. Otherwise
                // connector .dll and .pdb files are limited to the allowed set built from the
                // selection.
                await AddRuntimeBinDirectoryAsync(archive, runtimeBinDirectory, "bin", runtimeAppsettings, connectorModules);
                // A null module set is logged as -1, which keeps "no filter" apart from an empty
                // selection logged as 0.
                _log.LogInformation("Runtime binary directory included in package: {Dir} (modular connectors={Count})",
                    runtimeBinDirectory, connectorModules?.Count ?? -1);
            }
            else
            {
                // The placeholder keeps a bin/ folder in the archive when no binaries were found,
                // and tells the operator how to publish them.
                await AddTextEntryAsync(archive, "bin/README.txt", BuildNoBinaryReadme(manifest));
                _log.LogInformation("Runtime binary directory not found; placeholder README included.");
            }

            // Added last. With no explicit paths and no existing plugin directory, this adds
            // nothing.
            await AddPluginDllsAsync(archive, pluginDirectory, pluginDllPaths);
        }

        // Rewinds so the read-mode ZipArchive starts on the data that was just written.
        ms.Position = 0;
        // Throws InvalidOperationException if either manifest copy is missing or under 64 bytes,
        // so no package leaves this method without its encrypted manifest.
        EnsureManifestInPackage(ms, "runtime-manifest.nodpkg");
        // Reading the archive moves the position, so the stream is rewound again for the caller to
        // read the ZIP from byte 0.
        ms.Position = 0;
        return ms;
    }

    /// <summary>
    /// Generates a suggested filename for the exported ZIP package.
    /// </summary>
    /// <param name="manifest">The workflow manifest being exported.</param>
    /// <param name="os">The target operating system.</param>
    /// <returns>A filename like "my-workflow-runtime-windows-20260101-120000.zip".</returns>
    public static string SuggestFileName(ExportManifest manifest, ExportTargetOs os)
    {
        // A workflow named "My Flow" gives slug "my-flow". For a Linux target the result is
        // "my-flow-runtime-linux-" plus the timestamp and ".zip".
        var slug = SanitiseName(manifest.WorkflowName);
        // The pattern contains no colons or slashes, so the timestamp is usable in file names on
        // all three targets.
        var ts   = manifest.ExportedAt.ToString("yyyyMMdd-HHmmss");
        // The enum name is lowercased, giving "windows", "linux" or "macos".
        var ext  = os.ToString().ToLowerInvariant();
        return $"{slug}-runtime-{ext}-{ts}.zip";
    }

    /// <summary>
    /// Builds a multi-workflow bundle ZIP archive.
    /// The package reuses the same install/preflight/README structure as single-workflow packages,
    /// but stores a <see cref="BundleManifest"/> in <c>runtime-bundle-manifest.nodpkg</c>.
    /// </summary>
    /// <param name="bundle">The multi-workflow bundle manifest.</param>
    /// <param name="targetOs">Target operating system selected by the operator.</param>
    /// <param name="runtimeBinDirectory">Optional path to native runtime binaries.</param>
    /// <param name="pluginDirectory">Optional directory containing custom plugin DLLs.</param>
    /// <param name="pluginDllPaths">Specific plugin DLL paths to bundle.</param>
    /// <param name="runtimeAppsettings">Optional runtime appsettings patch.</param>
    /// <returns>A memory stream containing the complete bundle ZIP archive.</returns>
    public async Task<MemoryStream> CreateBundlePackageAsync(
        BundleManifest bundle,
        ExportTargetOs targetOs,
        string         runtimeBinDirectory,
        string?        pluginDirectory    = null,
        IReadOnlyList<string>? pluginDllPaths = null,
        RuntimeExportedAppsettings? runtimeAppsettings = null,
        IReadOnlySet<string>? connectorModules = null)
    {
        // The service name, "dalsavik-bundle-" plus a slug, differs from the single-workflow
        // prefix "dalsavik-".
        var parameters = BuildBundleInstallParameters(bundle, targetOs);
        // Same guard as the single-workflow path, applied to the bundle JSON before any archive
        // exists.
        var json       = bundle.Serialize();

        if (string.IsNullOrWhiteSpace(json) || json.Length < 32)
            throw new InvalidOperationException("Bundle manifest serialization produced empty output.");

        var ms = new MemoryStream();
        using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            // The bundle uses its own file name, so the root and config/ copies are
            // runtime-bundle-manifest.nodpkg. The validation at the end checks this name.
            await AddEncryptedManifestAsync(archive, "runtime-bundle-manifest.nodpkg", json);

            // install/ folder
            var installer = SelectInstaller(targetOs);
            // The installer receives the bundle parameters, so the scripts register the bundle's
            // service name rather than a per-workflow one.
            var installArtifacts = installer.GenerateArtifacts(parameters);
            foreach (var (fileName, content) in installArtifacts)
                await AddTextEntryAsync(archive, "install/" + fileName, content);

            // preflight
            var firstWorkflow = bundle.Workflows[0]; // for MQTT/infra checks
            // Workflows[0] is indexed directly, so the bundle must contain at least one workflow.
            // Only that workflow's warnings and broker settings decide which MQTT, Zigbee, Z-Wave,
            // Matter and CAN Bus checks the script includes.
            var preflight = targetOs == ExportTargetOs.Windows
                ? BuildPreflightWindows(firstWorkflow, parameters)
                : BuildPreflightUnix(firstWorkflow, parameters, targetOs);

            // The file names match the single-workflow package, so the README's preflight command
            // is the same for both kinds of export.
            var preflightFile = targetOs == ExportTargetOs.Windows ? "preflight.ps1" : "preflight.sh";
            await AddTextEntryAsync(archive, preflightFile, preflight);

            // README
            await AddTextEntryAsync(archive, "README-quickstart.txt",
                BuildBundleQuickstartReadme(bundle, targetOs, parameters, runtimeAppsettings));
            // Same helper as single packages; the port and the shortcut label come from the bundle
            // parameters.
            await AddDashboardAccessHelpersAsync(archive, targetOs, parameters);

            // Warnings
            if (bundle.Warnings.Count > 0)
                await AddTextEntryAsync(archive, "WARNINGS.txt", BuildBundleWarningsFile(bundle));

            // runtime binaries
            if (!string.IsNullOrWhiteSpace(runtimeBinDirectory)
                && Directory.Exists(runtimeBinDirectory))
            {
                // Uses the same connector filtering and appsettings patching rules as the
                // single-workflow path.
                await AddRuntimeBinDirectoryAsync(archive, runtimeBinDirectory, "bin", runtimeAppsettings, connectorModules);
                _log.LogInformation("Runtime binary directory included in bundle package: {Dir} (modular connectors={Count})",
                    runtimeBinDirectory, connectorModules?.Count ?? -1);
            }
            else
            {
                // The placeholder names only the first workflow, because BuildNoBinaryReadme takes
                // a single ExportManifest.
                await AddTextEntryAsync(archive, "bin/README.txt", BuildNoBinaryReadme(bundle.Workflows[0]));
                _log.LogInformation("Runtime binary directory not found; placeholder README included in bundle.");
            }

            await AddPluginDllsAsync(archive, pluginDirectory, pluginDllPaths);
        }

        ms.Position = 0;
        // Same two-copy check as the single path, against the bundle manifest's file name.
        EnsureManifestInPackage(ms, "runtime-bundle-manifest.nodpkg");
        ms.Position = 0;
        return ms;
    }

    /// <summary>
    /// Copies custom plugin DLLs into plugins/custom/ by file name only, so any source folder
    /// structure is flattened. Each file is streamed straight from disk into its entry.
    /// </summary>
    private async Task AddPluginDllsAsync(
        ZipArchive archive,
        string? pluginDirectory,
        IReadOnlyList<string>? pluginDllPaths)
    {
        // The sequence is lazy. For an explicit list, the File.Exists filter runs as the loop
        // enumerates it, so missing paths are dropped silently.
        IEnumerable<string> files;
        // A non-empty explicit list takes precedence over the directory. A null or empty list
        // falls back to a top-level-only *.dll scan of pluginDirectory, and with neither source
        // the method returns at once.
        if (pluginDllPaths is { Count: > 0 })
            files = pluginDllPaths.Where(File.Exists);
        else if (!string.IsNullOrWhiteSpace(pluginDirectory) && Directory.Exists(pluginDirectory))
            files = Directory.GetFiles(pluginDirectory, "*.dll", SearchOption.TopDirectoryOnly);
        else
            return;

        // Counts the entries actually written, which can be fewer than the paths passed in when
        // some did not exist.
        var bundled = 0;
        foreach (var filePath in files)
        {
            var entryName = "plugins/custom/" + Path.GetFileName(filePath);
            // Stored without compression, the same level CompressionLevelForRuntimeFile gives .dll
            // files in bin/.
            var entry = archive.CreateEntry(entryName, CompressionLevel.NoCompression);
            // The using declarations dispose in reverse order: the source file closes, then the
            // entry stream. Each entry is finished before the next CreateEntry, because a
            // Create-mode archive cannot create an entry while an earlier one is still open.
            using var dst = entry.Open();
            using var src = File.OpenRead(filePath);
            await src.CopyToAsync(dst);
            bundled++;
        }

        // Nothing is logged when no file was written, including when every listed path was
        // missing.
        if (bundled > 0)
            _log.LogInformation("Bundled {Count} custom plugin DLL(s) into export package.", bundled);
    }

    /// <summary>
    /// Generates a suggested filename for the exported bundle ZIP package.
    /// </summary>
    /// <param name="bundle">The bundle manifest being exported.</param>
    /// <param name="os">The target operating system.</param>
    /// <returns>A filename like "my-bundle-bundle-windows-20260101-120000.zip".</returns>
    public static string SuggestBundleFileName(BundleManifest bundle, ExportTargetOs os)
    {
        // A bundle named "Plant A" gives "plant-a-bundle-" plus the lowercase OS, a hyphen, the
        // timestamp and ".zip". An empty or symbol-only name falls back to "workflow".
        var slug = SanitiseName(bundle.BundleName);
        var ts   = bundle.ExportedAt.ToString("yyyyMMdd-HHmmss");
        var ext  = os.ToString().ToLowerInvariant();
        return $"{slug}-bundle-{ext}-{ts}.zip";
    }

    /// <summary>
    /// A fresh installer is built per call. BuildInstallParameters already mapped any unknown
    /// target to Linux paths, so this switch rejects it. The ArgumentOutOfRangeException is raised
    /// inside the archive block after the manifest entries were written, and no stream is returned.
    /// </summary>
    private static IServiceInstaller SelectInstaller(ExportTargetOs os) => os switch
    {
        ExportTargetOs.Windows => new WindowsServiceInstaller(),
        ExportTargetOs.Linux   => new LinuxSystemdInstaller(),
        ExportTargetOs.MacOs   => new MacOsLaunchdInstaller(),
        _                      => throw new ArgumentOutOfRangeException(nameof(os))
    };

    /// <summary>
    /// Windows gets a .bat launcher, a fixed-name shortcut and the labeled shortcut at the root and
    /// in bin/. Other targets get a shell launcher plus the labeled shortcut at the root and in
    /// bin/. Every .url file has the same body.
    /// </summary>
    private static async Task AddDashboardAccessHelpersAsync(
        ZipArchive archive,
        ExportTargetOs targetOs,
        ServiceInstallParameters parameters)
    {
        // The login URL depends only on the dashboard port, so every shortcut in one package
        // points at the same address.
        var url = DashboardAccessArtifacts.PreferredLoginUrl(parameters.DashboardPort);
        var shortcutBody = DashboardAccessArtifacts.BuildInternetShortcut(url);
        // The label is passed through SanitizeFileLabel before ".url" is appended, and the same
        // name is reused for the root and bin/ copies.
        var labeledName = DashboardAccessArtifacts.SanitizeFileLabel(parameters.ShortcutLabel) + ".url";

        if (targetOs == ExportTargetOs.Windows)
        {
            await AddTextEntryAsync(archive, "Open-Dashboard.bat",
                DashboardAccessArtifacts.BuildOpenDashboardBat(parameters.DashboardPort));
            await AddTextEntryAsync(archive, "Open Dashboard.url", shortcutBody);
            await AddTextEntryAsync(archive, labeledName, shortcutBody);
            // A second copy inside bin/, so the shortcut is also found when browsing the runtime
            // folder.
            await AddTextEntryAsync(archive, "bin/" + labeledName, shortcutBody);
            // Ends the Windows branch, so the shell launcher below is written only for the other
            // targets.
            return;
        }

        // The launcher script receives the port directly instead of the shortcut body.
        await AddTextEntryAsync(archive, "open-dashboard.sh",
            DashboardAccessArtifacts.BuildOpenDashboardSh(parameters.DashboardPort));
        await AddTextEntryAsync(archive, labeledName, shortcutBody);
        await AddTextEntryAsync(archive, "bin/" + labeledName, shortcutBody);
    }

    /// <summary>
    /// Windows paths are relative (".\"), so the service runs from wherever the folder was copied.
    /// macOS and Linux use an absolute /opt/dalsavik/&lt;serviceName&gt; directory, owned by the
    /// "dalsavik" user. For example, the workflow "My Flow" becomes service "dalsavik-my-flow" in
    /// /opt/dalsavik/dalsavik-my-flow.
    /// </summary>
    private static ServiceInstallParameters BuildInstallParameters(
        ExportManifest manifest, ExportTargetOs os)
    {
        var slug        = SanitiseName(manifest.WorkflowName);
        var serviceName = "dalsavik-" + slug;

        string exePath, workDir, svcUser;
        switch (os)
        {
            case ExportTargetOs.Windows:
                workDir   = ".\\";
                exePath   = ".\\bin\\Dalsavik.Runtime.exe";
                // Windows runs under the built-in LocalService account. The Unix targets use a
                // dedicated "dalsavik" user.
                svcUser   = "LocalService";
                break;
            case ExportTargetOs.MacOs:
                workDir   = "/opt/dalsavik/" + serviceName;
                exePath   = workDir + "/bin/Dalsavik.Runtime";
                svcUser   = "dalsavik";
                break;
            // Any value other than Windows and MacOs lands here, so an unknown target still gets
            // Linux-style paths; SelectInstaller is what rejects it.
            default: // Linux
                workDir   = "/opt/dalsavik/" + serviceName;
                exePath   = workDir + "/bin/Dalsavik.Runtime";
                svcUser   = "dalsavik";
                break;
        }

        // Only ServiceName and the Unix paths use the sanitized slug. DisplayName, Description and
        // ShortcutLabel carry the raw workflow name, and the label is sanitized later in
        // AddDashboardAccessHelpersAsync. The description records only the export date.
        return new ServiceInstallParameters
        {
            ServiceName      = serviceName,
            DisplayName      = "Dalsavik Runtime — " + manifest.WorkflowName,
            Description      = $"Standalone Dalsavik workflow runtime for '{manifest.WorkflowName}' " +
                               $"(exported {manifest.ExportedAt:yyyy-MM-dd}).",
            ExecutablePath   = exePath,
            WorkingDir       = workDir,
            ServiceUser      = svcUser,
            DashboardPort    = manifest.DashboardPort,
            ShortcutLabel    = "Dalsavik – " + manifest.WorkflowName,
        };
    }

    /// <summary>
    /// Writes a string as UTF-8 into a new entry at the Fastest level. Every generated script,
    /// README, shortcut and warnings file goes through here.
    /// </summary>
    private static async Task AddTextEntryAsync(ZipArchive archive, string entryName, string content)
    {
        var entry = archive.CreateEntry(entryName, CompressionLevel.Fastest);
        using var stream = entry.Open();
        // Declared after the entry stream, the writer is disposed first, which flushes the
        // buffered text into the entry. leaveOpen stops the writer from closing the stream, so the
        // outer using ends the entry.
        using var writer = new StreamWriter(stream, Encoding.UTF8, leaveOpen: true);
        await writer.WriteAsync(content);
    }

    /// <summary>
    /// Encrypts once and writes identical bytes at the archive root and under config/.
    /// EnsureManifestInPackage later requires both copies.
    /// </summary>
    private static async Task AddEncryptedManifestAsync(ZipArchive archive, string fileName, string json)
    {
        var package = RuntimeManifestPackage.Encrypt(json);
        await AddBinaryEntryAsync(archive, fileName, package);
        await AddBinaryEntryAsync(archive, "config/" + fileName, package);
    }

    /// <summary>
    /// Writes a byte array as a stored, uncompressed entry. It is used for the encrypted manifest
    /// copies.
    /// </summary>
    private static async Task AddBinaryEntryAsync(ZipArchive archive, string entryName, byte[] content)
    {
        var entry = archive.CreateEntry(entryName, CompressionLevel.NoCompression);
        await using var stream = entry.Open();
        await stream.WriteAsync(content);
    }

    /// <summary>
    /// Reads the finished archive back and looks up both manifest copies by exact entry name. The
    /// 64-byte minimum applies to each entry's uncompressed Length.
    /// </summary>
    private static void EnsureManifestInPackage(MemoryStream zipStream, string manifestFileName)
    {
        // leaveOpen keeps the MemoryStream alive after this reader is disposed, so it can still be
        // returned.
        using var archive = new ZipArchive(zipStream, ZipArchiveMode.Read, leaveOpen: true);
        var manifest = archive.GetEntry(manifestFileName);
        var configManifest = archive.GetEntry("config/" + manifestFileName);

        // The root copy is checked first, so when both are missing the error names the root file.
        if (manifest is null || manifest.Length < 64)
            throw new InvalidOperationException($"Export package is missing required '{manifestFileName}' at the archive root.");

        if (configManifest is null || configManifest.Length < 64)
            throw new InvalidOperationException($"Export package is missing required 'config/{manifestFileName}'.");
    }

    /// <summary>
    /// Copies the runtime folder into bin/ in two phases. Files are read, and appsettings.json
    /// patched, in parallel into an array. They are then written to the archive one at a time,
    /// since a Create-mode archive takes one entry at a time. All file bytes are held in memory
    /// until the write phase.
    /// </summary>
    private static async Task AddRuntimeBinDirectoryAsync(
        ZipArchive archive,
        string sourceDirectory,
        string archivePath,
        RuntimeExportedAppsettings? runtimeAppsettings,
        IReadOnlySet<string>? connectorModules = null)
    {
        // A null module set means no connector filtering. Otherwise the allowed names are built
        // once and reused for every file.
        var allowedConnectorFiles = connectorModules is null
            ? null
            : BuildAllowedConnectorFileNames(sourceDirectory, connectorModules);

        // Recurses into subfolders. The filter looks only at the file name, so a connector file in
        // a subfolder is judged the same way as one at the top.
        var files = Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories)
            .Where(f => ShouldIncludeRuntimeFile(sourceDirectory, f, allowedConnectorFiles))
            .ToArray();

        // Slot i belongs to files[i], so parallel tasks never write the same slot, and archive
        // order follows the order GetFiles returned.
        var staged = new (string EntryName, byte[] Data)[files.Length];
        // At least 2 reads run at once even on a single-core machine; with 8 processors, up to 8
        // files are read concurrently.
        await Parallel.ForEachAsync(Enumerable.Range(0, files.Length),
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount) },
            async (i, ct) =>
            {
                var filePath = files[i];
                var relativePath = Path.GetRelativePath(sourceDirectory, filePath);
                // Backslashes become forward slashes, so a relative path
                // "runtimes\win-x64\native\x.dll" becomes the entry
                // "bin/runtimes/win-x64/native/x.dll".
                var entryName = archivePath + "/" + relativePath.Replace('\\', '/');

                // Only the top-level appsettings.json is patched, with the name compared
                // case-insensitively. A file of that name in a subfolder has a directory part in
                // its relative path and is copied unchanged.
                if (runtimeAppsettings is not null
                    && relativePath.Equals("appsettings.json", StringComparison.OrdinalIgnoreCase))
                {
                    var settingsJson = await File.ReadAllTextAsync(filePath, ct);
                    var patched = RuntimeExportAppsettingsPatcher.Patch(settingsJson, runtimeAppsettings);
                    // The patched text is re-encoded as UTF-8 and replaces the file's content in
                    // the package. The file on disk is not changed.
                    staged[i] = (entryName, Encoding.UTF8.GetBytes(patched));
                    // Returns early so this file is not read a second time as raw bytes.
                    return;
                }

                // All other files are copied byte for byte.
                staged[i] = (entryName, await File.ReadAllBytesAsync(filePath, ct));
            });

        // Entries are created sequentially on one thread of control, so the archive sees only one
        // open entry at a time.
        foreach (var (entryName, data) in staged)
        {
            // The level is chosen from the extension, so binaries and images are stored and text
            // files use Fastest.
            var entry = archive.CreateEntry(entryName, CompressionLevelForRuntimeFile(entryName));
            await using var dst = entry.Open();
            await dst.WriteAsync(data);
        }
    }

    /// <summary>
    /// Matches connector DLLs that exist in the publish folder against the selected connector modules.
    /// </summary>
    private static void AddPublishDirConnectorModuleMatches(
        string sourceDirectory,
        IReadOnlySet<string> connectorModules,
        HashSet<string> allowed)
    {
        // Only the top level of the publish folder is scanned; connector files in subfolders are
        // not added here.
        foreach (var path in Directory.EnumerateFiles(sourceDirectory, "*", SearchOption.TopDirectoryOnly))
        {
            var name = Path.GetFileName(path);
            // Files without a connector prefix and a .dll or .pdb extension are skipped, so only
            // connector files can be added by this method.
            if (!IsModularConnectorFile(name))
                continue;

            var basename = Path.GetFileNameWithoutExtension(name);
            foreach (var module in connectorModules)
            {
                // A match requires the whole base name to equal a module name, ignoring case. A
                // prefix alone does not match, so "Dalsavik.Connector.Mqtt.Extra.dll" does not
                // match the module "Dalsavik.Connector.Mqtt".
                if (!string.Equals(basename, module, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Adds the name as spelled on disk. Both the .dll and the .pdb of a matching
                // module are added, because each file is tested separately.
                allowed.Add(name);
                // One matching module is enough for this file, so the inner loop stops.
                break;
            }
        }
    }

    /// <summary>
    /// Decides whether one runtime file goes into bin/. Non-connector files always pass. A
    /// connector .dll or .pdb passes only if its exact name is allowed, or if some allowed
    /// connector file has the same base name. For example, "Dalsavik.Connector.Mqtt.pdb" passes
    /// when only "Dalsavik.Connector.Mqtt.dll" was allowed.
    /// </summary>
    private static bool ShouldIncludeRuntimeFile(
        string sourceDirectory,
        string filePath,
        HashSet<string>? allowedConnectorFiles)
    {
        // A null set, meaning connectorModules was null upstream, lets every file through.
        if (allowedConnectorFiles is null)
            return true;

        var fileName = Path.GetFileName(filePath);
        if (!IsModularConnectorFile(fileName))
            return true;

        // The allowed set ignores case, so a file named in different casing from an allowed entry
        // still matches here.
        if (allowedConnectorFiles.Contains(fileName))
            return true;

        var baseName = Path.GetFileNameWithoutExtension(fileName);
        // Falls back to comparing base names against every allowed entry, which lets a .pdb ride
        // on an allowed .dll and a .dll on an allowed .pdb.
        foreach (var allowed in allowedConnectorFiles)
        {
            // Allowed names that are not connector files, for example a host-required assembly
            // without a connector prefix, cannot supply a base-name match.
            if (!IsModularConnectorFile(allowed))
                continue;
            if (string.Equals(baseName, Path.GetFileNameWithoutExtension(allowed), StringComparison.OrdinalIgnoreCase))
                return true;
        }

        // A connector file with neither an exact nor a base-name match is left out of bin/.
        return false;
    }

    /// <summary>
    /// A connector file is one whose name starts with "Dalsavik.Connector." or
    /// "Dalsavik.Connectors.CanBus" and whose extension is .dll or .pdb. Everything else counts as
    /// a host file and is never filtered.
    /// </summary>
    private static bool IsModularConnectorFile(string fileName)
    {
        // Both prefix tests ignore case. The CanBus prefix has no trailing dot, so any name that
        // starts with it counts, while other names under the plural "Connectors." prefix are never
        // filtered.
        if (!fileName.StartsWith("Dalsavik.Connector.", StringComparison.OrdinalIgnoreCase)
            && !fileName.StartsWith("Dalsavik.Connectors.CanBus", StringComparison.OrdinalIgnoreCase))
            return false;

        // GetExtension returns only the last extension with its dot, so a connector-prefixed .xml
        // or .json file is not a connector file and is always included.
        var ext = Path.GetExtension(fileName);
        return ext.Equals(".dll", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".pdb", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Includes assemblies the host loads directly (see <see cref="ExportConnectorModuleCollector.HostRequiredAssemblies"/>)
    /// plus transitive Dalsavik.Connector.* deps for selected modules.
    /// </summary>
    private static HashSet<string> BuildAllowedConnectorFileNames(
        string sourceDirectory,
        IReadOnlySet<string> connectorModules)
    {
        // Case-insensitive, so later Contains checks ignore casing differences between module
        // names and files on disk.
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Each selected module contributes its .dll and .pdb names whether or not those files
        // exist.
        foreach (var module in connectorModules)
        {
            allowed.Add(module + ".dll");
            allowed.Add(module + ".pdb");
        }

        // Host-required assemblies are allowed no matter which modules were selected.
        foreach (var required in ExportConnectorModuleCollector.HostRequiredAssemblies)
        {
            allowed.Add(required + ".dll");
            allowed.Add(required + ".pdb");
        }

        // Adds the on-disk spellings of connector files whose base names equal a selected module.
        AddPublishDirConnectorModuleMatches(sourceDirectory, connectorModules, allowed);

        AddRuntimeIlConnectorAssemblyRefs(sourceDirectory, allowed);

        // Each top-level *.deps.json is parsed on its own. A read or parse failure is caught and
        // skips only that file, keeping every name added so far.
        foreach (var depsPath in Directory.EnumerateFiles(sourceDirectory, "*.deps.json", SearchOption.TopDirectoryOnly))
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(depsPath));
                // A deps file without a "targets" object adds nothing.
                if (!doc.RootElement.TryGetProperty("targets", out var targets))
                    continue;

                // Every target section is visited. A library listed in several sections re-adds
                // the same names, which the set ignores.
                foreach (var target in targets.EnumerateObject())
                {
                    foreach (var library in target.Value.EnumerateObject())
                    {
                        // deps.json library keys have the form "Name/Version", for example
                        // "Dalsavik.Connector.Mqtt/1.2.0" gives "Dalsavik.Connector.Mqtt". A key
                        // without a slash, or with a slash at position 0, is used whole.
                        var slash = library.Name.IndexOf('/');
                        var libName = slash > 0 ? library.Name[..slash] : library.Name;
                        // The runtime host library counts like a selected module, so its connector
                        // dependencies are always allowed.
                        var isHostRequired = libName.Equals("Dalsavik.Runtime", StringComparison.OrdinalIgnoreCase);
                        var isSelected = connectorModules.Contains(libName);

                        // Libraries that are neither the host nor selected are skipped, so their
                        // connector dependencies are not pulled in through them.
                        if (!isHostRequired && !isSelected)
                            continue;

                        // A library entry with no "dependencies" object contributes nothing.
                        if (!library.Value.TryGetProperty("dependencies", out var deps))
                            continue;

                        // Only direct dependencies are added. A dependency's own dependencies are
                        // added only when it is itself the host or a selected module, since only
                        // those libraries get this inner loop.
                        foreach (var dep in deps.EnumerateObject())
                        {
                            // The dependency filter is narrower than IsModularConnectorFile.
                            // CanBus must match "Dalsavik.Connectors.CanBus" exactly, not merely
                            // as a prefix.
                            if (!dep.Name.StartsWith("Dalsavik.Connector.", StringComparison.OrdinalIgnoreCase)
                                && !dep.Name.Equals("Dalsavik.Connectors.CanBus", StringComparison.OrdinalIgnoreCase))
                                continue;

                            // If the host lists "Dalsavik.Connector.Mqtt" as a dependency, both
                            // "Dalsavik.Connector.Mqtt.dll" and "Dalsavik.Connector.Mqtt.pdb"
                            // become allowed.
                            allowed.Add(dep.Name + ".dll");
                            allowed.Add(dep.Name + ".pdb");
                        }
                    }
                }
            }
            catch
            {
                // Non-fatal — caller keeps selected connector DLLs.
            }
        }

        // The set is consumed by ShouldIncludeRuntimeFile for every file in the runtime folder.
        return allowed;
    }

    private static void AddRuntimeIlConnectorAssemblyRefs(string sourceDirectory, HashSet<string> allowed)
    {
    }

    /// <summary>
    /// Maps an entry name to a compression level. Listed binary, image, font, archive and
    /// native-library extensions are stored, and every other extension uses Fastest.
    /// </summary>
    private static CompressionLevel CompressionLevelForRuntimeFile(string entryName)
    {
        // GetExtension keeps the leading dot, and the switch compares strings exactly, so an
        // upper-case ".DLL" falls through to Fastest.
        var ext = Path.GetExtension(entryName);
        return ext switch
        {
            ".dll" or ".dat" or ".exe" or ".lib" or ".pdb" or ".png" or ".pak" or ".jpg"
                or ".gif" or ".svg" or ".zip" or ".zst" or ".rar" or ".bin" or ".so"
                or ".7z" or ".dylib" or ".woff2" or ".metal" or ".a" or ".jpeg" or ".webp"
                or ".woff" or ".metallib" => CompressionLevel.NoCompression,
            ".xml" or ".txt" or ".md" or ".json" or ".config" or ".deps.json"
                or ".runtimeconfig.json" => CompressionLevel.Fastest,
            _ => CompressionLevel.Fastest
        };
    }

    /// <summary>
    /// Copies a folder recursively under archivePath, streaming each file straight into its entry
    /// one after another. Nothing is filtered and appsettings.json is not patched.
    /// </summary>
    private static async Task AddDirectoryAsync(ZipArchive archive, string sourceDirectory, string archivePath)
    {
        foreach (var filePath in Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            var relativePath = Path.GetRelativePath(sourceDirectory, filePath);
            // Same backslash-to-slash conversion as AddRuntimeBinDirectoryAsync, so entry names
            // use forward slashes on Windows.
            var entryName    = archivePath + "/" + relativePath.Replace('\\', '/');
            var entry        = archive.CreateEntry(entryName, CompressionLevelForRuntimeFile(entryName));
            // Disposed in reverse order, so the source closes before the entry stream, and each
            // entry is closed before the next CreateEntry.
            await using var dst = entry.Open();
            await using var src = File.OpenRead(filePath);
            await src.CopyToAsync(dst);
        }
    }

    /// <summary>
    /// A raw interpolated string with a single $, so single braces interpolate. Only the workflow
    /// name and the export time, in the round-trip "O" format, are filled in.
    /// </summary>
    private static string BuildNoBinaryReadme(ExportManifest manifest) => $"""
Dalsavik Runtime — Binary Not Included
========================================

The pre-built Dalsavik.Runtime binary was not found at export time.

To complete the deployment, build the runtime from the Dalsavik solution:

  dotnet publish Dalsavik.Runtime/Dalsavik.Runtime.csproj \
    --configuration Release \
    --runtime <RID> \
    --self-contained true \
    --output <this-bin-directory>

Where <RID> is one of:
  win-x64, linux-x64, osx-x64, osx-arm64

Once built, place all output files in the bin/ directory alongside
ExportManifest.FileName, then run the install script in install/.

Workflow   : {manifest.WorkflowName}
Exported at: {manifest.ExportedAt:O}
""";

    /// <summary>
    /// Builds WARNINGS.txt as a header, each warning under a numbered divider, then the configured
    /// infrastructure addresses.
    /// </summary>
    private static string BuildWarningsFile(ExportManifest manifest)
    {
        var sb = new StringBuilder();
        sb.AppendLine("╔══════════════════════════════════════════════════════════════════╗");
        sb.AppendLine("║  DALSAVIK RUNTIME — INFRASTRUCTURE WARNINGS                      ║");
        sb.AppendLine("╚══════════════════════════════════════════════════════════════════╝");
        sb.AppendLine();
        sb.AppendLine($"Workflow : {manifest.WorkflowName}");
        sb.AppendLine($"Exported : {manifest.ExportedAt:yyyy-MM-dd HH:mm:ss} UTC");
        sb.AppendLine();
        // The count line is followed by one block per warning, so three warnings produce "3
        // warning(s)" and blocks numbered 1 to 3.
        sb.AppendLine($"This export generated {manifest.Warnings.Count} warning(s).");
        sb.AppendLine("Read each warning carefully before deploying the runtime.");
        sb.AppendLine();

        for (int i = 0; i < manifest.Warnings.Count; i++)
        {
            // Numbering starts at i + 1, so index 0 is printed as "Warning 1".
            sb.AppendLine($"── Warning {i + 1} ──────────────────────────────────────────────");
            sb.AppendLine(manifest.Warnings[i]);
            sb.AppendLine();
        }

        sb.AppendLine("── Infrastructure Addresses ─────────────────────────────────────");
        // Missing control-plane and Z-Wave URLs print "(not configured)". A missing MQTT host
        // prints "localhost" with the configured port.
        sb.AppendLine($"  Control Plane URL : {manifest.ControlPlaneUrl ?? "(not configured)"}");
        sb.AppendLine($"  MQTT Broker       : {manifest.MqttBrokerHost ?? "localhost"}:{manifest.MqttBrokerPort}");
        sb.AppendLine($"  Z-Wave JS UI      : {manifest.ZWaveApiUrl ?? "(not configured)"}");
        sb.AppendLine();
        sb.AppendLine("Run the preflight script to verify connectivity before installing.");

        return sb.ToString();
    }

    /// <summary>
    /// Mirrors BuildInstallParameters with the bundle's own service prefix, paths and description.
    /// </summary>
    private static ServiceInstallParameters BuildBundleInstallParameters(
        BundleManifest bundle, ExportTargetOs os)
    {
        var slug        = SanitiseName(bundle.BundleName);
        var serviceName = "dalsavik-bundle-" + slug;
        // Workflows "Pumps" and "Lights" become "Pumps, Lights", giving a description that ends
        // "with 2 workflow(s): Pumps, Lights" followed by the export date.
        var workflows   = string.Join(", ", bundle.Workflows.Select(w => w.WorkflowName));

        string exePath, workDir, svcUser;
        switch (os)
        {
            case ExportTargetOs.Windows:
                workDir   = ".\\";
                exePath   = ".\\bin\\Dalsavik.Runtime.exe";
                svcUser   = "LocalService";
                break;
            case ExportTargetOs.MacOs:
                workDir   = "/opt/dalsavik/" + serviceName;
                exePath   = workDir + "/bin/Dalsavik.Runtime";
                svcUser   = "dalsavik";
                break;
            // As in the single path, any target other than Windows and MacOs gets Linux-style
            // paths here.
            default: // Linux
                workDir   = "/opt/dalsavik/" + serviceName;
                exePath   = workDir + "/bin/Dalsavik.Runtime";
                svcUser   = "dalsavik";
                break;
        }

        return new ServiceInstallParameters
        {
            ServiceName    = serviceName,
            DisplayName    = "Dalsavik Runtime Bundle — " + bundle.BundleName,
            Description    = $"Dalsavik workflow bundle '{bundle.BundleName}' with {bundle.Workflows.Count} workflow(s): " +
                             $"{workflows} (exported {bundle.ExportedAt:yyyy-MM-dd}).",
            ExecutablePath = exePath,
            WorkingDir     = workDir,
            ServiceUser    = svcUser,
            DashboardPort  = bundle.DashboardPort,
            ShortcutLabel  = "Dalsavik – " + bundle.BundleName
        };
    }

    /// <summary>
    /// Builds the bundle README as fixed sections. The approval and ingress sections come from
    /// separate builders and are placed between Dashboard and How It Works.
    /// </summary>
    private static string BuildBundleQuickstartReadme(
        BundleManifest bundle,
        ExportTargetOs os,
        ServiceInstallParameters p,
        RuntimeExportedAppsettings? runtimeAppsettings)
    {
        var sb = new StringBuilder();
        sb.AppendLine("╔══════════════════════════════════════════════════════════════════╗");
        sb.AppendLine("║  DALSAVIK RUNTIME BUNDLE — README                                ║");
        sb.AppendLine("╚══════════════════════════════════════════════════════════════════╝");
        sb.AppendLine();
        sb.AppendLine($"Bundle Name : {bundle.BundleName}");
        sb.AppendLine($"Workflows   : {bundle.Workflows.Count}");
        // Workflows are listed from 1 with their IDs, in the order the bundle holds them.
        for (int i = 0; i < bundle.Workflows.Count; i++)
        {
            var w = bundle.Workflows[i];
            sb.AppendLine($"  {i + 1}. {w.WorkflowName} (Id={w.WorkflowId})");
        }
        sb.AppendLine($"Exported    : {bundle.ExportedAt:yyyy-MM-dd HH:mm:ss} UTC");
        sb.AppendLine($"Target OS   : {os}");
        sb.AppendLine($"Service     : {p.ServiceName}");
        sb.AppendLine($"Dashboard   : http://localhost:{p.DashboardPort}");
        sb.AppendLine();
        sb.AppendLine("── Prerequisites ────────────────────────────────────────────────");
        sb.AppendLine();
        sb.AppendLine("  • No .NET install required — bin/ includes a self-contained runtime.");
        sb.AppendLine();
        sb.AppendLine("  • Administrator / root access is required to install the service.");
        sb.AppendLine();
        sb.AppendLine("  • Run the preflight script first to verify the environment:");
        // The preflight command follows the file name chosen in CreateBundlePackageAsync.
        if (os == ExportTargetOs.Windows)
        {
            sb.AppendLine("    powershell -ExecutionPolicy Bypass -File preflight.ps1");
        }
        else
        {
            sb.AppendLine("    chmod +x preflight.sh && ./preflight.sh");
        }
        sb.AppendLine();
        sb.AppendLine("── Installation ─────────────────────────────────────────────────");
        sb.AppendLine();

        // Unlike the single-workflow README, Linux and macOS share the same copy-and-install steps
        // here.
        if (os == ExportTargetOs.Windows)
        {
            sb.AppendLine("  1. Copy this entire folder to a permanent location");
            sb.AppendLine($"     (e.g. C:\\Services\\{p.ServiceName}\\)");
            sb.AppendLine();
            sb.AppendLine("  2. Right-click install\\Setup.bat → \"Run as administrator\"");
            sb.AppendLine("     Or in PowerShell (Administrator):");
            sb.AppendLine("       .\\install\\install.ps1");
            sb.AppendLine();
            sb.AppendLine("  3. The service starts automatically and survives reboots.");
        }
        else
        {
            sb.AppendLine("  1. Copy this folder to the target machine:");
            // The example copy target uses the service name, which matches the WorkingDir set by
            // BuildBundleInstallParameters for Unix targets.
            sb.AppendLine($"     scp -r ./ user@host:/opt/dalsavik/{p.ServiceName}/");
            sb.AppendLine();
            sb.AppendLine("  2. Run the install script:");
            sb.AppendLine("     sudo bash install/install.sh");
            sb.AppendLine();
            sb.AppendLine("  3. The service starts automatically and survives reboots.");
        }

        sb.AppendLine();
        sb.AppendLine("── Dashboard ────────────────────────────────────────────────────");
        sb.AppendLine();
        sb.AppendLine($"  After installation, your browser opens http://localhost:{p.DashboardPort}/login?firstRun=1");
        sb.AppendLine("  Sign in or create an account (/register). Pair at /pair for monitoring.");
        sb.AppendLine();
        sb.AppendLine("  The dashboard shows:");
        sb.AppendLine("    • Bundle overview — all workflows and their current status");
        sb.AppendLine("    • Individual workflow status (Idle / Running / Error)");
        sb.AppendLine("    • Recent execution history per workflow");
        sb.AppendLine("    • Manual run controls — trigger any workflow on demand");
        sb.AppendLine();
        sb.AppendLine("  To access the dashboard from another machine on the network,");
        sb.AppendLine($"  use http://<machine-ip>:{p.DashboardPort}");
        sb.AppendLine();

        // Check if any workflow contains Dangerous Code commands
        var hasDangerous = bundle.Warnings.Any(w =>
            w.Contains("Dangerous", StringComparison.OrdinalIgnoreCase));
        // A warning containing "Dangerous" in any case sets hasDangerous. approvalIncluded is true
        // only when settings are present and IncludeApprovalSupport is true, so null settings
        // count as not included.
        var approvalIncluded = runtimeAppsettings?.IncludeApprovalSupport == true;
        // The approval builder gets the port and both flags and decides what, if anything, to
        // write.
        RuntimeExportApprovalReadmeBuilder.AppendSection(sb, p.DashboardPort, hasDangerous, approvalIncluded);

        // Ingress details are appended from the bundle and the dashboard port.
        IngressExportReadmeBuilder.AppendBundleSection(sb, bundle, p.DashboardPort);

        sb.AppendLine("── How It Works ─────────────────────────────────────────────────");
        sb.AppendLine();
        sb.AppendLine("  This bundle runs as a single OS service that manages multiple");
        sb.AppendLine("  workflows simultaneously. Each workflow runs independently:");
        sb.AppendLine("    • Scheduled triggers fire at their configured intervals");
        sb.AppendLine("    • Webhook triggers listen on /webhook/<id> paths");
        sb.AppendLine("    • Device/MQTT triggers react to events in real-time");
        sb.AppendLine();
        sb.AppendLine("  All workflows share the same service process, which reduces");
        sb.AppendLine("  resource usage compared to running each workflow separately.");
        sb.AppendLine();
        sb.AppendLine("── File Structure ───────────────────────────────────────────────");
        sb.AppendLine();
        sb.AppendLine("  runtime-bundle-manifest.nodpkg  — encrypted workflow bundle");
        sb.AppendLine("  install/                      — OS service installer/uninstaller");
        sb.AppendLine("  bin/                          — self-contained runtime (includes .NET)");
        sb.AppendLine("  plugins/custom/               — custom component DLLs (if any)");
        // Only the extension varies, giving "preflight.ps1" on Windows and "preflight.sh"
        // elsewhere.
        sb.AppendLine($"  preflight.{(os == ExportTargetOs.Windows ? "ps1" : "sh")}                  — environment check script");
        sb.AppendLine("  README-quickstart.txt         — this file");
        // These lines list the same helper files that AddDashboardAccessHelpersAsync writes for
        // each target.
        if (os == ExportTargetOs.Windows)
        {
            sb.AppendLine("  Open-Dashboard.bat           — reopen local dashboard in a browser");
            sb.AppendLine("  Open Dashboard.url           — same (double-click)");
            sb.AppendLine("  <Agent>.url / bin\\<Agent>.url — same shortcut as Desktop (kept in package)");
        }
        else
        {
            sb.AppendLine("  open-dashboard.sh            — reopen local dashboard in a browser");
        }
        sb.AppendLine("  WARNINGS.txt                  — infrastructure warnings (if any)");
        sb.AppendLine();
        sb.AppendLine("── Security ─────────────────────────────────────────────────────");
        sb.AppendLine();
        sb.AppendLine("  ⚠ IMPORTANT: The manifest file contains decrypted credentials");
        sb.AppendLine("  (API keys, passwords, tokens) used by your workflows.");
        sb.AppendLine();
        sb.AppendLine("  • Treat the entire zip file and extracted folder like a password.");
        sb.AppendLine("  • The install script protects manifest credentials and configures log folder access automatically.");
        sb.AppendLine("  • Do not commit this package to source control.");
        sb.AppendLine("  • Do not share via email or unsecured channels.");
        sb.AppendLine("  • Delete the zip after deployment if not needed for backup.");
        sb.AppendLine();
        sb.AppendLine("── Managing the Service ─────────────────────────────────────────");
        sb.AppendLine();
        // On Windows, logs are read from the Application event log filtered by a source named
        // after the service. The doubled braces print literal braces for the PowerShell script
        // block.
        if (os == ExportTargetOs.Windows)
        {
            sb.AppendLine($"  Start:   Start-Service {p.ServiceName}");
            sb.AppendLine($"  Stop:    Stop-Service {p.ServiceName}");
            sb.AppendLine($"  Restart: Restart-Service {p.ServiceName}");
            sb.AppendLine($"  Status:  Get-Service {p.ServiceName}");
            sb.AppendLine($"  Logs:    Get-WinEvent -LogName Application | Where-Object {{$_.Source -eq '{p.ServiceName}'}}");
        }
        else
        {
            // Linux and macOS commands differ, so they come from a shared helper also used by the
            // single-workflow README.
            AppendUnixServiceManagement(sb, os, p);
        }
        sb.AppendLine();
        sb.AppendLine("── Uninstall ────────────────────────────────────────────────────");
        sb.AppendLine();
        if (os == ExportTargetOs.Windows)
        {
            sb.AppendLine("  Right-click install\\Uninstall.bat → Run as administrator");
            sb.AppendLine("  (or: .\\install\\uninstall.ps1)");
        }
        else
        {
            sb.AppendLine("  sudo bash install/uninstall.sh");
        }
        sb.AppendLine();
        sb.AppendLine("── Troubleshooting ──────────────────────────────────────────────");
        sb.AppendLine();
        sb.AppendLine("  Service won't start:");
        sb.AppendLine("    1. Run the preflight script to check prerequisites.");
        sb.AppendLine($"    2. Check if port {p.DashboardPort} is already in use.");
        sb.AppendLine("    3. Verify bin/Dalsavik.Runtime exists and is executable.");
        sb.AppendLine();
        sb.AppendLine("  Workflow not running:");
        sb.AppendLine("    • Open the dashboard to see the workflow status and errors.");
        sb.AppendLine("    • Check the runtime logs (see 'Managing the Service' above).");
        sb.AppendLine("    • Verify network connectivity to external services (MQTT, APIs).");
        sb.AppendLine();
        sb.AppendLine("  Updating workflows:");
        sb.AppendLine("    To update, re-export the bundle from Dalsavik and re-install.");
        sb.AppendLine("    The install script replaces the previous version automatically.");
        sb.AppendLine();
        sb.AppendLine("  Agent not appearing in Dalsavik Agents tab:");
        sb.AppendLine("    • The server must have Runtime:ControlPlaneUrl configured.");
        sb.AppendLine("    • The runtime must be able to reach the control plane URL.");
        sb.AppendLine("    • Check firewall rules if the machines are on different networks.");
        sb.AppendLine();

        return sb.ToString();
    }

    /// <summary>
    /// Same layout as BuildWarningsFile, but headed with the bundle name and listing the bundle's
    /// warnings and addresses.
    /// </summary>
    private static string BuildBundleWarningsFile(BundleManifest bundle)
    {
        var sb = new StringBuilder();
        sb.AppendLine("╔══════════════════════════════════════════════════════════════════╗");
        sb.AppendLine("║  DALSAVIK RUNTIME BUNDLE — INFRASTRUCTURE WARNINGS               ║");
        sb.AppendLine("╚══════════════════════════════════════════════════════════════════╝");
        sb.AppendLine();
        sb.AppendLine($"Bundle   : {bundle.BundleName}");
        sb.AppendLine($"Exported : {bundle.ExportedAt:yyyy-MM-dd HH:mm:ss} UTC");
        sb.AppendLine();
        sb.AppendLine($"This bundle generated {bundle.Warnings.Count} warning(s).");
        sb.AppendLine();

        // Numbered from 1 in list order, as in the single-workflow file.
        for (int i = 0; i < bundle.Warnings.Count; i++)
        {
            sb.AppendLine($"── Warning {i + 1} ──────────────────────────────────────────────");
            sb.AppendLine(bundle.Warnings[i]);
            sb.AppendLine();
        }

        sb.AppendLine("── Infrastructure Addresses ─────────────────────────────────────");
        // The same fallbacks apply: "(not configured)" for missing URLs and "localhost" for a
        // missing MQTT host.
        sb.AppendLine($"  Control Plane URL : {bundle.ControlPlaneUrl ?? "(not configured)"}");
        sb.AppendLine($"  MQTT Broker       : {bundle.MqttBrokerHost ?? "localhost"}:{bundle.MqttBrokerPort}");
        sb.AppendLine($"  Z-Wave JS UI      : {bundle.ZWaveApiUrl ?? "(not configured)"}");
        sb.AppendLine();
        sb.AppendLine("Run the preflight script to verify connectivity before installing.");

        return sb.ToString();
    }

    /// <summary>
    /// "  My Flow! v2 " becomes "--My-Flow-v2-" after the loop, then "My-Flow-v2" after trimming,
    /// then "my-flow-v2".
    /// </summary>
    private static string SanitiseName(string name)
    {
        // Keep letters, digits and hyphens, turn spaces into hyphens, trim hyphens, lowercase
        var sb = new StringBuilder();
        foreach (var c in name)
        {
            // char.IsLetterOrDigit accepts any Unicode letter or digit, so accented letters
            // survive. Underscores, dots and other punctuation are dropped.
            if (char.IsLetterOrDigit(c) || c == '-') sb.Append(c);
            else if (c == ' ') sb.Append('-');
        }
        // Inner runs are not collapsed, so "a  b" becomes "a--b"; only leading and trailing
        // hyphens are removed.
        var result = sb.ToString().Trim('-');
        // When nothing usable remains, as with "!!!", the name falls back to "workflow"; otherwise
        // it is lowercased with invariant rules.
        return string.IsNullOrEmpty(result) ? "workflow" : result.ToLowerInvariant();
    }

    /// <summary>
    /// Prefixes a backtick to each character that is special inside a PowerShell double-quoted
    /// string, so "Cost $5" becomes "Cost `$5". PowerShell also treats the typographic quotes as
    /// quote characters, so they are escaped too. Null gives an empty string.
    /// </summary>
    private static string EscapePowerShellDoubleQuoted(string? value)
    {
        var sb = new StringBuilder();
        foreach (var c in value ?? string.Empty)
        {
            if (c is '`' or '"' or '$' or '\u201C' or '\u201D' or '\u201E') sb.Append('`');
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Prefixes a backslash to backslash, double quote, dollar and backtick, the characters bash
    /// treats as special inside double quotes. 'say "hi" $HOME' becomes 'say \"hi\" \$HOME'. Null
    /// gives an empty string.
    /// </summary>
    private static string EscapeBashDoubleQuoted(string? value)
    {
        var sb = new StringBuilder();
        foreach (var c in value ?? string.Empty)
        {
            if (c is '\\' or '"' or '$' or '`') sb.Append('\\');
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// The $$ raw string needs doubled braces to interpolate, so PowerShell's own single braces
    /// pass through unchanged. The script sets $ok to false for a missing runtime or under 100 MB
    /// free on C:, while a busy port only warns. The optional MQTT and device block is placed just
    /// before the summary.
    /// </summary>
    private static string BuildPreflightWindows(ExportManifest manifest, ServiceInstallParameters p) => $$"""
# Dalsavik Runtime - Pre-flight Check
# Run: powershell -ExecutionPolicy Bypass -File preflight.ps1

Write-Host "Dalsavik Runtime Pre-flight Check" -ForegroundColor Cyan
Write-Host "Workflow: {{EscapePowerShellDoubleQuoted(manifest.WorkflowName)}}" -ForegroundColor White
Write-Host ""

$ok = $true

# 1. Check bundled self-contained runtime
$root = $PSScriptRoot
$runtimeExe = Join-Path $root "bin\Dalsavik.Runtime.exe"
if (Test-Path $runtimeExe) {
    Write-Host "[OK] Self-contained runtime found: $runtimeExe" -ForegroundColor Green
} else {
    Write-Host "[FAIL] Self-contained runtime not found at bin\Dalsavik.Runtime.exe" -ForegroundColor Red
    $ok = $false
}

# 2. Check port availability
$port = {{p.DashboardPort}}
$listener = Get-NetTCPConnection -LocalPort $port -ErrorAction SilentlyContinue
if ($listener) {
    Write-Host "[WARN] Port $port is already in use" -ForegroundColor Yellow
} else {
    Write-Host "[OK] Port $port is available" -ForegroundColor Green
}

# 3. Check disk space (need at least 100MB)
$drive = (Get-PSDrive C)
$freeMB = [math]::Round($drive.Free / 1MB)
if ($freeMB -lt 100) {
    Write-Host "[FAIL] Only $($freeMB)MB free on C: - need at least 100MB" -ForegroundColor Red
    $ok = $false
} else {
    Write-Host "[OK] Disk space: $($freeMB)MB free" -ForegroundColor Green
}

{{BuildPreflightMqttWindows(manifest)}}Write-Host ""
if ($ok) {
    Write-Host "All checks passed. Ready to install." -ForegroundColor Green
} else {
    Write-Host "Some checks failed. Fix the issues above before installing." -ForegroundColor Red
}

""";

    /// <summary>
    /// Builds the bash preflight shared by Linux and macOS. The script exits with status 1 when any
    /// check set OK=false, whereas the PowerShell version does not call exit.
    /// </summary>
    private static string BuildPreflightUnix(ExportManifest manifest, ServiceInstallParameters p, ExportTargetOs os)
    {
        // macOS checks the port with lsof, Linux with ss and grep. $PORT stays literal here and is
        // resolved by bash from the PORT variable the script defines.
        var listCmd = os == ExportTargetOs.MacOs
            ? "lsof -i :$PORT"
            : "ss -tln | grep -q :$PORT";
        // The $$ raw string leaves single braces alone, so awk's '{print $4}' and the bash
        // ${FREE_MB} expansions are written as-is.
        return $$"""
#!/bin/bash
# Dalsavik Runtime - Pre-flight Check
# Run: chmod +x preflight.sh && ./preflight.sh

echo "Dalsavik Runtime Pre-flight Check"
echo "Workflow: {{EscapeBashDoubleQuoted(manifest.WorkflowName)}}"
echo ""

OK=true

# 1. Check bundled self-contained runtime
ROOT="$(cd "$(dirname "$0")" && pwd)"
if [[ -f "$ROOT/bin/Dalsavik.Runtime" || -f "$ROOT/bin/Dalsavik.Runtime.exe" ]]; then
    echo "[OK] Self-contained runtime found in bin/"
else
    echo "[FAIL] Self-contained runtime not found in bin/"
    OK=false
fi

# 2. Check port availability
PORT={{p.DashboardPort}}
if {{listCmd}} &>/dev/null; then
    echo "[WARN] Port $PORT is already in use"
else
    echo "[OK] Port $PORT is available"
fi

# 3. Check disk space (100MB minimum)
FREE_KB=$(df -k . | tail -1 | awk '{print $4}')
FREE_MB=$((FREE_KB / 1024))
if [ "$FREE_MB" -lt 100 ]; then
    echo "[FAIL] Only ${FREE_MB}MB free - need at least 100MB"
    OK=false
else
    echo "[OK] Disk space: ${FREE_MB}MB free"
fi

{{BuildPreflightMqttUnix(manifest)}}echo ""
if [ "$OK" = true ]; then
    echo "All checks passed. Ready to install."
else
    echo "Some checks failed. Fix the issues above before installing."
    exit 1
fi

""";
    }

    /// <summary>
    /// Emits optional PowerShell check blocks chosen by warning prefixes. It returns an empty
    /// string when no prefix matches, leaving the surrounding script unchanged.
    /// </summary>
    private static string BuildPreflightMqttWindows(ExportManifest manifest)
    {
        var sb = new System.Text.StringBuilder();
        var host = manifest.MqttBrokerHost ?? "127.0.0.1";
        var port = manifest.MqttBrokerPort;
        // The prefix tests are case-sensitive, so "ZIGBEE:" selects the Zigbee block but "Zigbee:"
        // does not.
        bool hasZigbee = manifest.Warnings.Any(w => w.StartsWith("ZIGBEE:"));
        bool hasZWave  = manifest.Warnings.Any(w => w.StartsWith("ZWAVE:"));
        bool hasMatter = manifest.Warnings.Any(w => w.StartsWith("MATTER:"));
        bool hasCanBus = manifest.Warnings.Any(w => w.StartsWith("CAN BUS:"));
        // A Zigbee warning alone also triggers the broker reachability check.
        if (manifest.Warnings.Any(w => w.StartsWith("MQTT:")) || hasZigbee)
        {
            // Step numbers 4 to 8 are fixed, so an omitted section leaves a gap in the numbering.
            sb.AppendLine($"# 4. Check MQTT broker connectivity ({host}:{port})");
            sb.AppendLine("try {");
            sb.AppendLine($"    $tcp = New-Object System.Net.Sockets.TcpClient");
            // The host is placed inside single quotes in the generated script and the port is
            // written as a bare number.
            sb.AppendLine($"    $tcp.Connect('{host}', {port})");
            sb.AppendLine($"    $tcp.Close()");
            sb.AppendLine($"    Write-Host \"[OK] MQTT broker reachable at {host}:{port}\" -ForegroundColor Green");
            sb.AppendLine("} catch {");
            sb.AppendLine($"    Write-Host \"[FAIL] MQTT broker NOT reachable at {host}:{port}\" -ForegroundColor Red");
            // An unreachable broker sets $ok to false, so the summary reports failure.
            sb.AppendLine("    $ok = $false");
            sb.AppendLine("}");
            sb.AppendLine();
        }
        if (hasZigbee)
        {
            sb.AppendLine("# 5. Check Zigbee2MQTT (via MQTT topic probe)");
            sb.AppendLine($"Write-Host \"[INFO] ZigBee devices require Zigbee2MQTT + USB coordinator on {host}\" -ForegroundColor Yellow");
            sb.AppendLine();
        }
        if (hasZWave)
        {
            // A missing API URL defaults to a local address, and "/health" is appended for the
            // probe.
            var apiUrl = manifest.ZWaveApiUrl ?? "http://127.0.0.1:8091";
            sb.AppendLine("# 6. Check Z-Wave JS UI");
            sb.AppendLine("try {");
            sb.AppendLine($"    $resp = Invoke-WebRequest -Uri '{apiUrl}/health' -TimeoutSec 3 -UseBasicParsing -ErrorAction Stop");
            sb.AppendLine($"    Write-Host \"[OK] Z-Wave JS UI reachable at {apiUrl}\" -ForegroundColor Green");
            sb.AppendLine("} catch {");
            // A failed Z-Wave probe only warns and leaves $ok unchanged.
            sb.AppendLine($"    Write-Host \"[WARN] Z-Wave JS UI NOT reachable at {apiUrl}\" -ForegroundColor Yellow");
            sb.AppendLine("}");
            sb.AppendLine();
        }
        if (hasMatter)
        {
            // The Matter and CAN Bus sections print information only and never change $ok.
            sb.AppendLine("# 7. Matter LAN requirements");
            sb.AppendLine("Write-Host \"[INFO] Matter requires mDNS (224.0.0.251:5353) and UDP to devices on this LAN\" -ForegroundColor Yellow");
            sb.AppendLine();
        }
        if (hasCanBus)
        {
            sb.AppendLine("# 8. CAN Bus requirements");
            sb.AppendLine("Write-Host \"[INFO] CAN Bus uses SocketCAN on Linux (can0/vcan0); Windows export runs in-process simulation on vcan0\" -ForegroundColor Yellow");
            sb.AppendLine();
        }
        return sb.ToString();
    }

    /// <summary>
    /// Same section choice and defaults as the Windows variant, written in bash.
    /// </summary>
    private static string BuildPreflightMqttUnix(ExportManifest manifest)
    {
        var sb = new System.Text.StringBuilder();
        var host = manifest.MqttBrokerHost ?? "127.0.0.1";
        var port = manifest.MqttBrokerPort;
        bool hasZigbee = manifest.Warnings.Any(w => w.StartsWith("ZIGBEE:"));
        bool hasZWave  = manifest.Warnings.Any(w => w.StartsWith("ZWAVE:"));
        bool hasMatter = manifest.Warnings.Any(w => w.StartsWith("MATTER:"));
        bool hasCanBus = manifest.Warnings.Any(w => w.StartsWith("CAN BUS:"));
        if (manifest.Warnings.Any(w => w.StartsWith("MQTT:")) || hasZigbee)
        {
            sb.AppendLine($"# 4. Check MQTT broker connectivity ({host}:{port})");
            // Redirecting to /dev/tcp inside a subshell makes bash open a TCP connection. The
            // branch succeeds only if the connection opens, and stderr is discarded.
            sb.AppendLine($"if (echo > /dev/tcp/{host}/{port}) 2>/dev/null; then");
            sb.AppendLine($"    echo \"[OK] MQTT broker reachable at {host}:{port}\"");
            sb.AppendLine("else");
            sb.AppendLine($"    echo \"[FAIL] MQTT broker NOT reachable at {host}:{port}\"");
            // An unreachable broker sets OK=false, which later makes the script exit with status
            // 1.
            sb.AppendLine("    OK=false");
            sb.AppendLine("fi");
            sb.AppendLine();
        }
        if (hasZigbee)
        {
            sb.AppendLine("# 5. Check Zigbee2MQTT");
            sb.AppendLine($"echo \"[INFO] ZigBee devices require Zigbee2MQTT + USB coordinator on {host}\"");
            sb.AppendLine();
        }
        if (hasZWave)
        {
            var apiUrl = manifest.ZWaveApiUrl ?? "http://127.0.0.1:8091";
            sb.AppendLine("# 6. Check Z-Wave JS UI");
            // curl -f treats HTTP error statuses as failure, and --max-time 3 caps the wait. A
            // failure only warns.
            sb.AppendLine($"if curl -sf --max-time 3 '{apiUrl}/health' &>/dev/null; then");
            sb.AppendLine($"    echo \"[OK] Z-Wave JS UI reachable at {apiUrl}\"");
            sb.AppendLine("else");
            sb.AppendLine($"    echo \"[WARN] Z-Wave JS UI NOT reachable at {apiUrl}\"");
            sb.AppendLine("fi");
            sb.AppendLine();
        }
        if (hasMatter)
        {
            sb.AppendLine("# 7. Matter LAN requirements");
            sb.AppendLine("echo \"[INFO] Matter requires mDNS (224.0.0.251:5353) and UDP to devices on this LAN\"");
            sb.AppendLine();
        }
        if (hasCanBus)
        {
            sb.AppendLine("# 8. CAN Bus requirements");
            // Information only; the CAN Bus section never changes OK.
            sb.AppendLine("echo \"[INFO] CAN Bus uses SocketCAN on Linux (can0/vcan0); non-Linux bundles use in-process simulation on vcan0\"");
            sb.AppendLine();
        }
        return sb.ToString();
    }

    /// <summary>
    /// Builds the single-workflow README. Its Quick Start steps differ per OS, with macOS getting a
    /// chmod step before sudo. The approval and ingress sections are inserted between Dashboard and
    /// File Structure.
    /// </summary>
    private static string BuildQuickstartReadme(ExportManifest manifest,
        ExportTargetOs os, ServiceInstallParameters p, RuntimeExportedAppsettings? runtimeAppsettings)
    {
        var sb     = new StringBuilder();

        sb.AppendLine("╔══════════════════════════════════════════════════════════════════╗");
        sb.AppendLine("║  DALSAVIK RUNTIME — README                                       ║");
        sb.AppendLine("╚══════════════════════════════════════════════════════════════════╝");
        sb.AppendLine();
        sb.AppendLine($"  Workflow : {manifest.WorkflowName} (ID {manifest.WorkflowId})");
        sb.AppendLine($"  Version  : {manifest.WorkflowVersion}");
        sb.AppendLine($"  Exported : {manifest.ExportedAt:yyyy-MM-dd HH:mm} UTC");
        sb.AppendLine($"  Target   : {os}");
        sb.AppendLine($"  Service  : {p.ServiceName}");
        // The schema line is a fixed literal and does not come from the manifest.
        sb.AppendLine($"  Schema   : 1.0");
        sb.AppendLine();
        sb.AppendLine("── Prerequisites ────────────────────────────────────────────────");
        sb.AppendLine();
        sb.AppendLine("  • No .NET install required — bin/ includes a self-contained runtime.");
        sb.AppendLine();
        sb.AppendLine("  • Administrator / root access is required for service install.");
        sb.AppendLine();
        sb.AppendLine("  • Run the preflight script first to check the environment:");
        if (os == ExportTargetOs.Windows)
            sb.AppendLine("    powershell -ExecutionPolicy Bypass -File preflight.ps1");
        else
            sb.AppendLine("    chmod +x preflight.sh && ./preflight.sh");
        sb.AppendLine();
        sb.AppendLine("── Quick Start ──────────────────────────────────────────────────");
        sb.AppendLine();

        if (os == ExportTargetOs.Windows)
        {
            sb.AppendLine("  1. Copy this folder to a permanent location");
            sb.AppendLine($"     (e.g. C:\\Services\\{p.ServiceName}\\)");
            sb.AppendLine();
            sb.AppendLine("  2. Right-click install\\Setup.bat → \"Run as administrator\"");
            sb.AppendLine("     Or in PowerShell (Administrator):");
            sb.AppendLine("       .\\install\\install.ps1");
            sb.AppendLine();
            sb.AppendLine("  3. The service starts automatically and survives reboots.");
        }
        else if (os == ExportTargetOs.MacOs)
        {
            sb.AppendLine("  1. Copy this folder to the target machine.");
            sb.AppendLine("  2. Run: chmod +x install/install.sh && sudo ./install/install.sh");
            sb.AppendLine("  3. The daemon starts automatically and survives reboots.");
        }
        else
        {
            sb.AppendLine("  1. Copy this folder to the target machine.");
            sb.AppendLine("  2. Run: sudo bash install/install.sh");
            sb.AppendLine("  3. The service starts automatically and survives reboots.");
        }

        sb.AppendLine();
        sb.AppendLine("── Dashboard ────────────────────────────────────────────────────");
        sb.AppendLine();
        sb.AppendLine($"  After installation, open http://localhost:{p.DashboardPort}/login?firstRun=1");
        sb.AppendLine("  Sign in or create an account (/register). Pair at /pair for monitoring.");
        sb.AppendLine();
        sb.AppendLine("  The dashboard shows:");
        sb.AppendLine("    • Current workflow status (Idle / Running / Error)");
        sb.AppendLine("    • Recent execution history with timing & outcomes");
        sb.AppendLine("    • Manual run button — trigger the workflow on demand");
        sb.AppendLine("    • Live logs from the runtime engine");
        sb.AppendLine();
        sb.AppendLine("  To access from another machine on the network:");
        sb.AppendLine($"    http://<machine-ip>:{p.DashboardPort}");
        sb.AppendLine();

        // Check if workflow contains Dangerous Code commands
        var hasDangerous = manifest.Warnings.Any(w =>
            w.Contains("Dangerous", StringComparison.OrdinalIgnoreCase));
        // Same rules as the bundle README: any warning containing "Dangerous" sets hasDangerous,
        // and null settings count as no approval support.
        var approvalIncluded = runtimeAppsettings?.IncludeApprovalSupport == true;
        RuntimeExportApprovalReadmeBuilder.AppendSection(sb, p.DashboardPort, hasDangerous, approvalIncluded);

        // Ingress details come from the single manifest instead of a bundle.
        IngressExportReadmeBuilder.AppendSingleWorkflowSection(sb, manifest, p.DashboardPort);

        sb.AppendLine("── File Structure ───────────────────────────────────────────────");
        sb.AppendLine();
        sb.AppendLine("  runtime-manifest.nodpkg  — encrypted workflow package");
        sb.AppendLine("  install/                  — OS service installer/uninstaller");
        sb.AppendLine("  bin/                      — self-contained runtime (includes .NET)");
        sb.AppendLine("  plugins/custom/           — custom component DLLs (if any)");
        sb.AppendLine($"  preflight.{(os == ExportTargetOs.Windows ? "ps1" : "sh")}              — environment check script");
        sb.AppendLine("  README-quickstart.txt     — this file");
        if (os == ExportTargetOs.Windows)
        {
            sb.AppendLine("  Open-Dashboard.bat       — reopen local dashboard in a browser");
            sb.AppendLine("  Open Dashboard.url       — same (double-click)");
            sb.AppendLine("  <Agent>.url / bin\\<Agent>.url — same shortcut as Desktop (kept in package)");
        }
        else
        {
            sb.AppendLine("  open-dashboard.sh        — reopen local dashboard in a browser");
        }
        sb.AppendLine();
        sb.AppendLine("── Security ─────────────────────────────────────────────────────");
        sb.AppendLine();
        sb.AppendLine("  ⚠ IMPORTANT: Treat the install folder and zip like a password.");
        sb.AppendLine("  The encrypted package still controls your workflow and credentials.");
        sb.AppendLine();
        sb.AppendLine("  • The install script protects manifest credentials and configures log folder access automatically.");
        sb.AppendLine("  • Do not commit to source control or share via email.");
        sb.AppendLine("  • Delete the zip after deployment if not needed for backup.");
        sb.AppendLine();
        sb.AppendLine("── Managing the Service ─────────────────────────────────────────");
        sb.AppendLine();
        // The Windows commands match the bundle README. Other targets use the shared Unix helper,
        // so both READMEs stay consistent.
        if (os == ExportTargetOs.Windows)
        {
            sb.AppendLine($"  Start:   Start-Service {p.ServiceName}");
            sb.AppendLine($"  Stop:    Stop-Service {p.ServiceName}");
            sb.AppendLine($"  Restart: Restart-Service {p.ServiceName}");
            sb.AppendLine($"  Status:  Get-Service {p.ServiceName}");
            sb.AppendLine($"  Logs:    Get-WinEvent -LogName Application | Where-Object {{$_.Source -eq '{p.ServiceName}'}}");
        }
        else
        {
            AppendUnixServiceManagement(sb, os, p);
        }
        sb.AppendLine();
        sb.AppendLine("── Uninstall ────────────────────────────────────────────────────");
        sb.AppendLine();
        if (os == ExportTargetOs.Windows)
        {
            sb.AppendLine("  Right-click install\\Uninstall.bat → Run as administrator");
            sb.AppendLine("  (or: .\\install\\uninstall.ps1)");
        }
        else
        {
            sb.AppendLine("  sudo bash install/uninstall.sh");
        }
        sb.AppendLine();
        sb.AppendLine("── Troubleshooting ──────────────────────────────────────────────");
        sb.AppendLine();
        sb.AppendLine("  Service won't start:");
        sb.AppendLine("    1. Run the preflight script to check prerequisites.");
        sb.AppendLine($"    2. Check if port {p.DashboardPort} is already in use.");
        sb.AppendLine("    3. Verify bin/Dalsavik.Runtime exists and is executable.");
        sb.AppendLine();
        sb.AppendLine("  Workflow not running:");
        sb.AppendLine("    • Open the dashboard to see status and error messages.");
        sb.AppendLine("    • Check the runtime logs (see 'Managing the Service' above).");
        sb.AppendLine("    • Verify network connectivity to external services.");
        sb.AppendLine();
        sb.AppendLine("  Updating the workflow:");
        sb.AppendLine("    Re-export from Dalsavik and run the install script again.");
        sb.AppendLine("    It replaces the previous version automatically.");
        sb.AppendLine();
        sb.AppendLine("  Agent not appearing in Dalsavik Agents tab:");
        sb.AppendLine("    • The server must have Runtime:ControlPlaneUrl configured.");
        sb.AppendLine("    • The runtime must be able to reach the control plane URL.");
        sb.AppendLine("    • Check firewall rules between the machines.");
        sb.AppendLine();

        return sb.ToString();
    }

    /// <summary>
    /// macOS uses launchd plist load and unload, and logs go to files under
    /// /opt/dalsavik/&lt;service&gt;/logs. Every other non-Windows target gets systemd and
    /// journalctl commands.
    /// </summary>
    private static void AppendUnixServiceManagement(
        StringBuilder sb,
        ExportTargetOs os,
        ServiceInstallParameters p)
    {
        // macOS gets no Restart line; restarting means unloading and loading the plist again.
        if (os == ExportTargetOs.MacOs)
        {
            sb.AppendLine($"  Start:   sudo launchctl load /Library/LaunchDaemons/{p.ServiceName}.plist");
            sb.AppendLine($"  Stop:    sudo launchctl unload /Library/LaunchDaemons/{p.ServiceName}.plist");
            sb.AppendLine($"  Status:  sudo launchctl list | grep {p.ServiceName}");
            sb.AppendLine($"  Logs:    tail -f /opt/dalsavik/{p.ServiceName}/logs/*.log");
            // Returns so the systemd commands below are written only for non-macOS targets.
            return;
        }

        sb.AppendLine($"  Start:   sudo systemctl start {p.ServiceName}");
        sb.AppendLine($"  Stop:    sudo systemctl stop {p.ServiceName}");
        sb.AppendLine($"  Restart: sudo systemctl restart {p.ServiceName}");
        sb.AppendLine($"  Status:  sudo systemctl status {p.ServiceName}");
        sb.AppendLine($"  Logs:    sudo journalctl -u {p.ServiceName} -f");
    }
}
