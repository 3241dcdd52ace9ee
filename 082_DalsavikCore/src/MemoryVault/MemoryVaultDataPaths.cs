using Microsoft.Extensions.Configuration;

namespace Dalsavik.Core.MemoryVault;

/// <summary>
/// Local disk paths for the embedded MemoryVault connector (SQLite + uploaded file bytes).
/// Development defaults to a repo-local folder; released installs use a user profile path so data
/// survives updates and the install root stays read-only.
/// </summary>
public static class MemoryVaultDataPaths
{
    /// <summary>
    /// File name is joined onto whichever data root the resolvers return, so every host finds the
    /// same SQLite file.
    /// </summary>
    public const string DatabaseFileName = "memoryvault.db";

    /// <summary>Subfolder under the connector data root for uploaded file bytes.</summary>
    public const string FilesSubfolder = "files";

    public static string DalsavikUserDataRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalsavik");

    /// <summary>
    /// Resolves the MemoryVault data root for Studio/Core (not machine-scoped on Windows).
    /// Order: <c>MemoryVault:DataDirectory</c> → Development working-directory folder
    /// → <c>%LocalAppData%\Dalsavik\memoryvault</c>.
    /// </summary>
    public static string ResolveStudioDataDirectory(IConfiguration? configuration = null)
    {
        // A blank or whitespace-only setting counts as unset and falls through to the defaults.
        var configured = configuration?["MemoryVault:DataDirectory"]?.Trim();
        var isDevelopment = IsDevelopment();

        if (!string.IsNullOrWhiteSpace(configured))
            return ResolveConfiguredDirectory(configured, isDevelopment);

        if (isDevelopment)
            return EnsureDirectory(Path.Combine(Directory.GetCurrentDirectory(), "memoryvault-data"));

        return EnsureDirectory(Path.Combine(DalsavikUserDataRoot, "memoryvault"));
    }

    /// <summary>
    /// Resolves the MemoryVault data root for the long-lived runtime host.
    /// Machine package installs should prefer ProgramData; user installs pass a LocalAppData runtime root.
    /// </summary>
    public static string ResolveRuntimeDataDirectory(string runtimeDataDirectory, IConfiguration? configuration = null)
    {
        runtimeDataDirectory = Path.GetFullPath(runtimeDataDirectory);

        var configured = configuration?["MemoryVault:DataDirectory"]?.Trim();
        if (!string.IsNullOrWhiteSpace(configured))
        {
            // Relative settings are anchored to the runtime root rather than the process working
            // directory, so the result does not depend on where the host was started.
            return Path.IsPathRooted(configured)
                ? EnsureDirectory(Path.GetFullPath(configured))
                : EnsureDirectory(Path.GetFullPath(Path.Combine(runtimeDataDirectory, configured)));
        }

        return EnsureDirectory(Path.Combine(runtimeDataDirectory, "memoryvault"));
    }

    public static string SqlitePath(string dataDirectory) =>
        Path.Combine(dataDirectory, DatabaseFileName);

    public static string FilesRoot(string dataDirectory) =>
        Path.Combine(dataDirectory, FilesSubfolder);

    /// <summary>Environment-only resolution (tests / tooling). Prefer <see cref="ResolveStudioDataDirectory"/> in Studio.</summary>
    public static string ResolveFromEnvironmentOrDefault()
    {
        // The double-underscore form is checked first; the colon form is the fallback.
        var configured = Environment.GetEnvironmentVariable("MemoryVault__DataDirectory")
            ?? Environment.GetEnvironmentVariable("MemoryVault:DataDirectory");

        if (!string.IsNullOrWhiteSpace(configured))
            return EnsureDirectory(configured.Trim());

        return ResolveStudioDataDirectory();
    }

    private static string ResolveConfiguredDirectory(string configured, bool isDevelopment)
    {
        // In Development a relative setting resolves against the working directory; otherwise it
        // is nested under the user data root.
        if (Path.IsPathRooted(configured) || isDevelopment)
            return EnsureDirectory(Path.GetFullPath(configured));

        // Leading and trailing slashes are stripped so Path.Combine does not treat the value as
        // rooted and discard the user data root.
        return EnsureDirectory(Path.Combine(DalsavikUserDataRoot, configured.Trim('/', '\\')));
    }

    /// <summary>
    /// Directory creation errors are swallowed and the path is returned anyway, so resolution
    /// itself never throws on an unwritable location.
    /// </summary>
    private static string EnsureDirectory(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
        }
        catch
        {
            // SQLite/bytes storage will fail later if the directory is unwritable.
        }

        return path;
    }

    /// <summary>
    /// Compared case-insensitively, so "development" also counts; an unset variable means
    /// non-Development.
    /// </summary>
    private static bool IsDevelopment() =>
        string.Equals(
            Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT"),
            "Development",
            StringComparison.OrdinalIgnoreCase);
}
