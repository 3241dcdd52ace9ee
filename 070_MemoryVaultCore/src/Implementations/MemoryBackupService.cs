/*
 * Copies vault data to disk in two ways. BackupAsync creates a timestamped folder holding the
 * SQLite database, any -wal and -shm sidecars, and a recursive copy of FilesRoot; it does all its
 * work synchronously before returning a completed task. ExportWorkspaceZipAsync queries a
 * workspace's non-deleted items, copies each item's existing file plus a manifest.json into a
 * private temp folder, zips that folder and then deletes it.
 */
namespace MemoryVault.Core.Implementations;

using System.IO.Compression;
using System.Text.Json;
using MemoryVault.Core.Abstractions;
using MemoryVault.Core.Models;

/// <summary>
/// Simple file backup helpers (SQLite + files directory copy).
/// </summary>
public sealed class MemoryBackupService
{
    private readonly IMemoryVaultConfig _config;
    private readonly IMemoryVaultLogger _logger;

    public MemoryBackupService(IMemoryVaultConfig config, IMemoryVaultLogger logger)
    {
        _config = config;
        _logger = logger;
    }

    public Task<string> BackupAsync(string destinationDirectory, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationDirectory);

        // The stamp has one-second resolution, so two backups in the same second share a folder
        // and overwrite each other's files.
        var stamp = DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss");
        var backupDir = Path.Combine(destinationDirectory, $"memoryvault-backup-{stamp}");
        Directory.CreateDirectory(backupDir);

        if (File.Exists(_config.SqlitePath))
        {
            File.Copy(_config.SqlitePath, Path.Combine(backupDir, "memoryvault.db"), overwrite: true);
            // The -wal file can hold committed changes not yet written into the main database
            // file, so copying the .db alone could miss recent data.
            foreach (var suffix in new[] { "-wal", "-shm" })
            {
                var sidecar = _config.SqlitePath + suffix;
                if (File.Exists(sidecar))
                    File.Copy(sidecar, Path.Combine(backupDir, "memoryvault.db" + suffix), overwrite: true);
            }
        }

        var filesDest = Path.Combine(backupDir, "files");
        // A missing files directory is skipped without error, leaving a backup that holds only the
        // database.
        if (Directory.Exists(_config.FilesRoot))
            CopyDirectory(_config.FilesRoot, filesDest);

        _logger.Info($"Backup written to {backupDir}");
        return Task.FromResult(backupDir);
    }

    /// <summary>
    /// Exports one workspace as a ZIP: item metadata in manifest.json and copies of original files under files/.
    /// </summary>
    public async Task<string> ExportWorkspaceZipAsync(
        string userId,
        string workspaceId,
        string destinationDirectory,
        IMemoryStore store,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        MemoryScope.EnsureScope(userId, workspaceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationDirectory);

        Directory.CreateDirectory(destinationDirectory);
        // The query is capped at 50,000 items, and items beyond that cap are left out of the
        // export.
        var items = await store.QueryAsync(
            userId,
            workspaceId,
            new MemoryQuery { TopN = 50_000, Deleted = DeletedItemsFilter.Exclude },
            cancellationToken).ConfigureAwait(false);

        var active = items.ToList();
        var stamp = DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss");
        // Sanitize replaces characters that are invalid in file names with '_', so a user ID of
        // "a/b" becomes "a_b" in the ZIP name.
        var zipPath = Path.Combine(destinationDirectory, $"memoryvault-{Sanitize(userId)}-{Sanitize(workspaceId)}-{stamp}.zip");

        // A GUID-named folder keeps concurrent exports from sharing a staging directory.
        var staging = Path.Combine(Path.GetTempPath(), "mv-export-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            var filesDir = Path.Combine(staging, "files");
            Directory.CreateDirectory(filesDir);

            var exportedFiles = 0;
            var manifestEntries = new List<object>();

            foreach (var item in active)
            {
                string? relativeFileName = null;
                // Items without a file on disk still get a manifest entry, with originalFile set
                // to null.
                if (!string.IsNullOrWhiteSpace(item.FilePath) && File.Exists(item.FilePath))
                {
                    // The bare file name is kept; a name already used in files/ gets a numeric
                    // prefix so each manifest entry points to its own copy.
                    var name = Path.GetFileName(item.FilePath);
                    // Example: a second "a.pdf" finds "a.pdf" taken and becomes "1-a.pdf"; a third
                    // finds "1-a.pdf" taken as well and becomes "2-a.pdf".
                    for (var n = 1; File.Exists(Path.Combine(filesDir, name)); n++)
                        name = $"{n}-{Path.GetFileName(item.FilePath)}";
                    var dest = Path.Combine(filesDir, name);
                    File.Copy(item.FilePath, dest, overwrite: true);
                    relativeFileName = "files/" + name;
                    exportedFiles++;
                }

                manifestEntries.Add(new
                {
                    id = item.Id,
                    title = item.Title,
                    category = item.Category,
                    type = item.Type,
                    createdAt = item.CreatedAt,
                    updatedAt = item.UpdatedAt,
                    metadata = item.Metadata,
                    extractedText = item.ExtractedText,
                    originalFile = relativeFileName
                });
            }

            // itemCount counts every exported item, while fileCount counts only the items whose
            // file was copied.
            var manifest = new
            {
                exportedAt = DateTimeOffset.UtcNow,
                userId,
                workspaceId,
                itemCount = active.Count,
                fileCount = exportedFiles,
                note = "Original files are copied under files/. SQLite blobs are never used for documents.",
                items = manifestEntries
            };

            await File.WriteAllTextAsync(
                Path.Combine(staging, "manifest.json"),
                JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }),
                cancellationToken).ConfigureAwait(false);

            // ZipFile.CreateFromDirectory throws if the target already exists, so an older ZIP
            // with the same name is removed first.
            if (File.Exists(zipPath))
                File.Delete(zipPath);

            // With includeBaseDirectory set to false, manifest.json and files/ sit at the root of
            // the archive.
            ZipFile.CreateFromDirectory(staging, zipPath, CompressionLevel.Optimal, includeBaseDirectory: false);
            _logger.Info($"Workspace export ZIP written to {zipPath} ({active.Count} item(s), {exportedFiles} file(s)).");
            return zipPath;
        }
        finally
        {
            // Cleanup errors are swallowed so they neither replace the returned path nor hide an
            // exception thrown earlier.
            try
            {
                if (Directory.Exists(staging))
                    Directory.Delete(staging, recursive: true);
            }
            catch
            {
                // ignore temp cleanup failures
            }
        }
    }

    /// <summary>
    /// Recurses through every subdirectory and overwrites existing files, so repeating a copy into
    /// the same destination refreshes it.
    /// </summary>
    private static void CopyDirectory(string source, string dest)
    {
        Directory.CreateDirectory(dest);
        foreach (var file in Directory.GetFiles(source))
            File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), overwrite: true);
        foreach (var dir in Directory.GetDirectories(source))
            CopyDirectory(dir, Path.Combine(dest, Path.GetFileName(dir)));
    }

    private static string Sanitize(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(value.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }
}
