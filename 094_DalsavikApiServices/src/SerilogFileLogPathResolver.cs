/*
 * Finds the path of the first Serilog "File" sink in configuration and makes it absolute against
 * the current directory. It then splits that path into a directory and a file search pattern that
 * matches its log files, falling back to logs/dalsavik-.log when no usable File sink exists.
 */
using Microsoft.Extensions.Configuration;

namespace Dalsavik.Api.Services;

/// <summary>
/// Resolves the Serilog File sink path from configuration so diagnostics stay aligned
/// when <c>Serilog:WriteTo:Args:path</c> changes (e.g. environment variables).
/// </summary>
public static class SerilogFileLogPathResolver
{
    public sealed record ResolvedPath(
        string Directory,
        string SearchPattern,
        string ConfiguredPath);

    public static ResolvedPath Resolve(IConfiguration config)
    {
        var configured = FindFileSinkPath(config);
        var normalized = configured.Replace('/', System.IO.Path.DirectorySeparatorChar);
        var fullPath = System.IO.Path.IsPathRooted(normalized)
            ? normalized
            : System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), normalized);

        // GetDirectoryName yields null for a root path, so the current directory is used instead.
        var directory = System.IO.Path.GetDirectoryName(fullPath) ?? System.IO.Directory.GetCurrentDirectory();
        var fileName = System.IO.Path.GetFileName(fullPath);
        var searchPattern = BuildSearchPattern(fileName);

        return new ResolvedPath(directory, searchPattern, configured);
    }

    private static string FindFileSinkPath(IConfiguration config)
    {
        foreach (var sink in config.GetSection("Serilog:WriteTo").GetChildren())
        {
            if (!string.Equals(sink["Name"], "File", StringComparison.OrdinalIgnoreCase))
                continue;

            // A File sink whose path is missing or blank is skipped, and later sinks are still
            // tried; sink names match case-insensitively.
            var path = sink["Args:path"] ?? sink.GetSection("Args")["path"];
            if (!string.IsNullOrWhiteSpace(path))
                return path.Trim();
        }

        return "logs/dalsavik-.log";
    }

    /// <summary>
    /// Example: "app-.log" gives name "app-" and extension ".log", so the pattern is "app-*.log";
    /// "app.log" has no trailing dash and is returned unchanged.
    /// </summary>
    private static string BuildSearchPattern(string fileName)
    {
        var ext = System.IO.Path.GetExtension(fileName);
        var name = System.IO.Path.GetFileNameWithoutExtension(fileName);

        // Serilog daily rolling: dalsavik-.log → matches dalsavik-20260615.log
        if (name.EndsWith('-'))
            return name + "*" + ext;

        return fileName;
    }
}
