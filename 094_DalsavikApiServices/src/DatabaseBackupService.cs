using Microsoft.Data.Sqlite;
using Dalsavik.Api.Data;

namespace Dalsavik.Api.Services;

/// <summary>
/// Manages SQLite database backup, restore, and auto-recovery.
/// </summary>
public sealed class DatabaseBackupService
{
    private readonly string _dbPath;
    private readonly string _backupPath;
    private readonly ILogger<DatabaseBackupService> _log;

    public DatabaseBackupService(
        IConfiguration configuration,
        ILogger<DatabaseBackupService> log)
    {
        _dbPath = SqlitePathResolver.Resolve(configuration);
        // ChangeExtension replaces the last extension, e.g. "data/app.db" becomes
        // "data/app.backup.db".
        _backupPath = Path.ChangeExtension(_dbPath, ".backup.db");
        _log = log;
    }

    /// <summary>Full path to the live database file.</summary>
    public string DatabasePath => _dbPath;

    /// <summary>Full path to the stored backup file.</summary>
    public string BackupPath => _backupPath;

    /// <summary>
    /// Restores the database from backup if the live DB file is missing and a backup exists.
    /// Call once on startup before any repository touches the database.
    /// </summary>
    public void AutoRestoreIfMissing()
    {
        try
        {
            // Creating the directory first lets both the restore copy and a fresh database write
            // into a missing folder.
            var dir = Path.GetDirectoryName(Path.GetFullPath(_dbPath));
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            if (File.Exists(_dbPath))
            {
                _log.LogInformation("[DatabaseBackup] Database exists at '{Path}'.", _dbPath);
                return;
            }

            if (File.Exists(_backupPath))
            {
                _log.LogWarning(
                    "[DatabaseBackup] Database not found at '{DbPath}'. Restoring from backup '{BackupPath}'...",
                    _dbPath, _backupPath);
                // Copy without overwrite; the Exists check just above guarantees no target file.
                File.Copy(_backupPath, _dbPath);
                _log.LogInformation("[DatabaseBackup] Database restored from backup successfully.");
            }
            else
            {
                _log.LogWarning(
                    "[DatabaseBackup] Database not found at '{DbPath}' and no backup available. " +
                    "A fresh database will be created by the repositories.",
                    _dbPath);
            }
        }
        catch (Exception ex)
        {
            // Swallowed so startup continues; repositories then create an empty database.
            _log.LogWarning(ex,
                "[DatabaseBackup] Auto-restore failed for '{DbPath}'. " +
                "Continuing with a fresh database if needed.",
                _dbPath);
        }
    }

    /// <summary>
    /// Creates a backup of the current database using SQLite's VACUUM INTO command
    /// (creates a consistent snapshot without requiring exclusive locks).
    /// </summary>
    public string CreateBackup(string? targetPath = null)
    {
        var dest = targetPath ?? _backupPath;

        // VACUUM INTO fails when the target exists, so any previous file is removed first.
        if (File.Exists(dest))
            File.Delete(dest);

        // Read-only mode is enough for VACUUM INTO and never modifies the live file.
        using var conn = new SqliteConnection($"Data Source={_dbPath};Mode=ReadOnly");
        conn.Open();

        using var cmd = conn.CreateCommand();
        cmd.CommandText = "VACUUM INTO @dest";
        // Passed as a parameter so the path is not spliced into the SQL text; made absolute so it
        // does not depend on SQLite's working directory.
        cmd.Parameters.AddWithValue("@dest", Path.GetFullPath(dest));
        cmd.ExecuteNonQuery();

        _log.LogInformation("[DatabaseBackup] Backup created at '{Path}'.", dest);
        return dest;
    }

    /// <summary>
    /// Creates a backup and returns a readable stream for download.
    /// The stream wraps a temp file that is deleted when the stream is closed.
    /// </summary>
    public Stream CreateBackupStream()
    {
        // Second-resolution timestamp; two calls in the same second target the same temp file, and
        // the second deletes the first.
        var tempPath = Path.Combine(Path.GetTempPath(), $"dalsavik-backup-{DateTime.UtcNow:yyyyMMdd-HHmmss}.db");
        CreateBackup(tempPath);
        // DeleteOnClose removes the temp file once the caller disposes the stream.
        return new FileStream(tempPath, FileMode.Open, FileAccess.Read, FileShare.None, 81920, FileOptions.DeleteOnClose);
    }

    /// <summary>
    /// Restores a database from an uploaded SQLite file.
    /// Creates a safety copy of the current DB first, then replaces it.
    /// </summary>
    public async Task RestoreFromStreamAsync(Stream sourceStream, CancellationToken ct)
    {
        // The upload is staged beside the live file so the later Move stays on the same volume.
        var tempPath = _dbPath + ".restoring";
        try
        {
            await using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await sourceStream.CopyToAsync(fs, ct);
            }

            // Validation runs before the live database is touched; a bad upload throws and the
            // finally removes the staging file.
            ValidateSqliteFile(tempPath);

            // safety copy of the current DB before replacing
            if (File.Exists(_dbPath))
            {
                var safetyCopy = _dbPath + ".pre-restore";
                // Overwrite keeps only the most recent pre-restore copy.
                File.Copy(_dbPath, safetyCopy, overwrite: true);
                _log.LogInformation("[DatabaseBackup] Safety backup created at '{Path}'.", safetyCopy);
            }

            // Open connections to the live file may still see the old data, hence the restart
            // message. The live file's write-ahead log must not be replayed onto the restored file.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            foreach (var side in new[] { "-wal", "-shm" }) File.Delete(_dbPath + side);
            File.Move(tempPath, _dbPath, overwrite: true);

            _log.LogInformation("[DatabaseBackup] Database restored successfully. Restart required for full effect.");

            // Also update the .backup.db so the next auto-restore picks it up
            File.Copy(_dbPath, _backupPath, overwrite: true);
        }
        finally
        {
            // After a successful Move the staging file no longer exists, so this only cleans up
            // after failures.
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
    }

    /// <summary>
    /// Saves the current database as the backup file.
    /// </summary>
    public void SaveAutoBackup()
    {
        // Guards against VACUUM INTO opening a missing file and producing an empty backup.
        if (!File.Exists(_dbPath))
            throw new InvalidOperationException("Cannot create auto-backup: database file not found.");

        CreateBackup(_backupPath);
        _log.LogInformation("[DatabaseBackup] Auto-backup updated at '{Path}'.", _backupPath);
    }

    /// <summary>
    /// Validates that a file is a valid SQLite database by opening it and running an integrity check.
    /// </summary>
    private static void ValidateSqliteFile(string path)
    {
        try
        {
            // Unpooled: a pooled handle would keep a refused upload's staging file open for the next one.
            using var conn = new SqliteConnection($"Data Source={path};Mode=ReadOnly;Pooling=False");
            conn.Open();

            using var cmd = conn.CreateCommand();
            cmd.CommandText = "PRAGMA integrity_check;";
            var result = cmd.ExecuteScalar()?.ToString();
            // integrity_check returns the single row "ok" when clean; otherwise the first row
            // describes a problem.
            if (result != "ok")
                throw new InvalidOperationException($"SQLite integrity check failed: {result}");
        }
        catch (SqliteException ex)
        {
            // Wraps open and query failures so callers see one exception type for an unusable
            // upload.
            throw new InvalidOperationException("The uploaded file is not a valid SQLite database.", ex);
        }
    }
}
