/*
 * Decides where the agent keeps its database, Memory Vault files, identity and session files, and
 * logs. Resolve tries an explicit Runtime:DataDirectory setting first, then an existing
 * runtime-data.db in a known location, then the first writable service folder, and finally a
 * per-user profile folder. Each branch then picks a log directory, creates the folders and records
 * whether file logging can work. Writability is tested by writing and deleting a probe file rather
 * than by reading permissions. All other paths are derived from DataDirectory, so they follow
 * whichever branch won.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dalsavik.Runtime;

/// <summary>
/// Resolves data and log paths for the agent — including fallbacks for restricted service accounts.
/// </summary>
public sealed class RuntimeDataPaths
{
    private static readonly ILogger _log = NullLogger.Instance;

    public string ContentRoot { get; }
    public string DataDirectory { get; }
    public string LogDirectory { get; }
    /// <summary>
    /// True when data lives away from the content root. The configured and existing-database
    /// branches set it by comparing paths; it is false for any service folder and true for the
    /// profile folder.
    /// </summary>
    public bool UsingFallbackStorage { get; }
    /// <summary>
    /// Reflects whether a probe file could be written to LogDirectory when it was resolved, except
    /// in the profile branch, where it is set to true without a probe.
    /// </summary>
    public bool FileLoggingEnabled { get; }

    public string DatabasePath => Path.Combine(DataDirectory, "runtime-data.db");
    public string MemoryVaultDataDirectory => Path.Combine(DataDirectory, "memoryvault");
    public string MemoryVaultDatabasePath => Path.Combine(MemoryVaultDataDirectory, "memoryvault.db");
    public string AgentIdentityPath => Path.Combine(DataDirectory, "agent-identity.json");
    public string AgentSessionPath => Path.Combine(DataDirectory, "agent-session.json");

    private RuntimeDataPaths(
        string contentRoot,
        string dataDirectory,
        string logDirectory,
        bool usingFallbackStorage,
        bool fileLoggingEnabled)
    {
        ContentRoot = contentRoot;
        DataDirectory = dataDirectory;
        LogDirectory = logDirectory;
        UsingFallbackStorage = usingFallbackStorage;
        FileLoggingEnabled = fileLoggingEnabled;
    }

    /// <summary>
    /// Resolves storage paths. When the application folder is not writable for the
    /// running account, fall back automatically.
    /// </summary>
    public static RuntimeDataPaths Resolve(
        string contentRoot,
        IConfiguration configuration,
        RuntimeManifest manifest,
        RuntimeBundleManifest bundle)
    {
        // Normalised first so the PathsEqual comparisons and the relative data path below resolve
        // against an absolute root.
        contentRoot = Path.GetFullPath(contentRoot);

        // Explicit config always wins.
        if (!string.IsNullOrWhiteSpace(configuration["Runtime:DataDirectory"]))
        {
            // A relative data path is taken against the content root, while a relative log path is
            // taken against the application base directory.
            string dataDir = ResolveConfiguredPath(configuration["Runtime:DataDirectory"]!, contentRoot);
            string logDir = ResolveLogDirectory(configuration, dataDir, contentRoot);
            EnsureCreated(dataDir, logDir);
            return new RuntimeDataPaths(contentRoot, dataDir, logDir, !PathsEqual(dataDir, contentRoot), CanWriteToDirectory(logDir));
        }

        // Prefer existing data in the historical locations before using profile fallback.
        string? legacy = FindLegacyDataDirectory(contentRoot);
        // An existing database wins over the writability probes, so an agent that already stored
        // data keeps using that folder.
        if (legacy is not null)
        {
            string logDir = ResolveLogDirectory(configuration, legacy, contentRoot);
            EnsureCreated(legacy, logDir);
            return new RuntimeDataPaths(contentRoot, legacy, logDir, !PathsEqual(legacy, contentRoot), CanWriteToDirectory(logDir));
        }

        return ResolveService(contentRoot, configuration, manifest, bundle);
    }

    private static RuntimeDataPaths ResolveService(
        string contentRoot,
        IConfiguration configuration,
        RuntimeManifest manifest,
        RuntimeBundleManifest bundle)
    {
        foreach (string candidate in ServiceDataCandidates(contentRoot))
        {
            // CanWriteToDirectory creates the candidate folder as a side effect, so a skipped
            // candidate may be left behind as an empty folder.
            if (!CanWriteToDirectory(candidate))
                continue;

            string logDir = ResolveLogDirectory(configuration, candidate, contentRoot);
            EnsureCreated(candidate, logDir);
            return new RuntimeDataPaths(
                contentRoot,
                candidate,
                logDir,
                false,
                CanWriteToDirectory(logDir));
        }

        // Last resort — per-user profile directory.
        string fallbackDir = BuildProfileDirectory(manifest, bundle);
        // Profile logs always sit under the profile folder, without consulting
        // Runtime:LogDirectory.
        string fallbackLogs = Path.Combine(fallbackDir, "logs");
        EnsureCreated(fallbackDir, fallbackLogs);
        return new RuntimeDataPaths(contentRoot, fallbackDir, fallbackLogs, true, true);
    }

    private static IEnumerable<string> ServiceDataCandidates(string contentRoot)
    {
        // 1) Deployment folder
        yield return contentRoot;

        // 2) Optional dedicated data subfolder
        yield return Path.Combine(contentRoot, "data");

        // 3) Application base directory
        yield return AppContext.BaseDirectory;
    }

    private static string? FindLegacyDataDirectory(string contentRoot)
    {
        // Checks the same three folders as ServiceDataCandidates and returns the first that
        // already holds runtime-data.db.
        foreach (string candidate in new[]
                 {
                     contentRoot,
                     Path.Combine(contentRoot, "data"),
                     AppContext.BaseDirectory,
                 })
        {
            string full = Path.GetFullPath(candidate);
            if (File.Exists(Path.Combine(full, "runtime-data.db")))
                return full;
        }

        return null;
    }

    private static string ResolveLogDirectory(IConfiguration configuration, string dataDirectory, string contentRoot)
    {
        string baseDir = Path.GetFullPath(AppContext.BaseDirectory);

        // A configured log directory is returned without a writability check; FileLoggingEnabled
        // then reports whether it can be written.
        if (!string.IsNullOrWhiteSpace(configuration["Runtime:LogDirectory"]))
            return ResolveConfiguredPath(configuration["Runtime:LogDirectory"]!, baseDir);

        string obsLogs = Path.Combine(baseDir, "logs");
        if (CanWriteToDirectory(obsLogs))
            return obsLogs;

        // Application directory not writable — try alternatives
        foreach (string candidate in new[]
                 {
                     Path.Combine(contentRoot, "logs"),
                     Path.Combine(dataDirectory, "logs"),
                 })
        {
            if (CanWriteToDirectory(candidate))
                return candidate;
        }

        // When nothing is writable, the base logs path is still returned, and the caller's probe
        // sets FileLoggingEnabled to false.
        return obsLogs;
    }

    private static string BuildProfileDirectory(RuntimeManifest manifest, RuntimeBundleManifest bundle)
    {
        // A multi-workflow bundle with a BundleId gets bundle-{id}; anything else uses the passed
        // manifest's id, so WorkflowId 42 on Linux gives
        // ~/.local/share/dalsavik/runtime/workflow-42.
        string subfolder = bundle.IsMultiWorkflow && !string.IsNullOrWhiteSpace(bundle.BundleId)
            ? $"bundle-{bundle.BundleId}"
            : $"workflow-{manifest.WorkflowId}";

        if (OperatingSystem.IsWindows())
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(local, "Dalsavik", "runtime", subfolder);
        }

        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return Path.Combine(profile, ".local", "share", "dalsavik", "runtime", subfolder);
    }

    private static void EnsureCreated(string dataDirectory, string logDirectory)
    {
        // Each folder is created in its own try block so one failure does not stop the others.
        // Failures are only logged, and the memoryvault folder matches MemoryVaultDataDirectory.
        try
        {
            Directory.CreateDirectory(dataDirectory);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "[RuntimeDataPaths] Could not create data directory '{Path}'.", dataDirectory);
        }

        try
        {
            Directory.CreateDirectory(Path.Combine(dataDirectory, "memoryvault"));
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "[RuntimeDataPaths] Could not create Memory Vault directory under '{Path}'.", dataDirectory);
        }

        try
        {
            Directory.CreateDirectory(logDirectory);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "[RuntimeDataPaths] Could not create log directory '{Path}'.", logDirectory);
        }
    }

    private static bool CanWriteToDirectory(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
            // A random file name keeps concurrent probes in the same folder from colliding.
            string probe = Path.Combine(path, $".dalsavik-write-{Guid.NewGuid():N}");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return true;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "[RuntimeDataPaths] Directory '{Path}' is not writable.", path);
            return false;
        }
    }

    /// <summary>
    /// Ordinal case-insensitive, so paths that differ only in letter case count as equal on any
    /// platform.
    /// </summary>
    private static bool PathsEqual(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    internal static string ResolveConfiguredPath(string configured, string baseDirectory)
    {
        // Surrounding whitespace is trimmed, so ' data ' with base /opt/app becomes /opt/app/data;
        // rooted paths are only normalised.
        configured = configured.Trim();
        if (Path.IsPathRooted(configured))
            return Path.GetFullPath(configured);
        return Path.GetFullPath(Path.Combine(baseDirectory, configured));
    }

    internal static bool IsDirectoryWritable(string path) => CanWriteToDirectory(path);
}
