namespace Dalsavik.Api.Data;

using Microsoft.Extensions.Configuration;

/// <summary>
/// Resolves the SQLite database file path.
/// Relative paths (e.g. <c>dalsavik.db</c>) in production are stored under per-user
/// application data so they are not written under <c>Program Files</c>.
/// </summary>
public static class SqlitePathResolver
{
    /// <summary>
    /// Returns the connection data source file path.
    /// </summary>
    public static string Resolve(IConfiguration configuration)
    {
        var raw = configuration["Sqlite:Path"]?.Trim();
        var isDevelopment = string.Equals(
            Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT"),
            "Development",
            StringComparison.OrdinalIgnoreCase);

        if (!string.IsNullOrWhiteSpace(raw))
        {
            // Rooted paths are used unchanged; in development a relative path is also kept as
            // given and resolves against the working directory.
            if (Path.IsPathRooted(raw) || isDevelopment)
            {
                return raw;
            }

            // Only the file name is kept, so a configured "data/x.db" becomes
            // "<LocalAppData>/Dalsavik/x.db" and any subfolders are dropped.
            var userPath = Path.Combine(GetUserDataRoot(), Path.GetFileName(raw));
            TryEnsureDirectory(userPath);
            return userPath;
        }

        // Development: relative dalsavik.db in the working directory.
        if (isDevelopment)
        {
            return "dalsavik.db";
        }

        var defaultPath = Path.Combine(GetUserDataRoot(), "dalsavik.db");
        TryEnsureDirectory(defaultPath);
        return defaultPath;
    }

    private static string GetUserDataRoot() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Dalsavik");

    /// <summary>
    /// Failure to create the folder is swallowed; opening the database later surfaces the real
    /// error.
    /// </summary>
    private static void TryEnsureDirectory(string filePath)
    {
        try
        {
            var dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }
        catch
        {
            // Leave the path as-is if the directory cannot be created.
        }
    }
}
