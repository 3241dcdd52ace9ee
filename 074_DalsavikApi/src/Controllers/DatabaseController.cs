/*
 * Exposes system-administrator endpoints under api/database that download, restore, snapshot and
 * describe the SQLite database through DatabaseBackupService. Each action first calls
 * AuthorizationHelper.Require for SystemAdmin and returns its guard result when that is non-null,
 * before touching any file. Backup and restore record both success and failure in SqliteAuditLog
 * through TryRecord. Auto-backup records only success, and status records nothing. Unexpected
 * failures return 500 with the exception message, while restore maps InvalidOperationException to
 * 400.
 */
using Microsoft.AspNetCore.Mvc;
using Dalsavik.Api.Data.Audit;
using Dalsavik.Api.Services;
using Dalsavik.Core.Engine;

namespace Dalsavik.Api.Controllers;

[ApiController]
[Route("api/database")]
public class DatabaseController : ControllerBase
{
    private readonly DatabaseBackupService _backup;
    private readonly IUserSessionService _sessions;
    private readonly SqliteAuditLog _audit;
    private readonly ILogger<DatabaseController> _log;

    public DatabaseController(DatabaseBackupService backupService, IUserSessionService sessions, SqliteAuditLog auditLog, ILogger<DatabaseController> logger)
    {
        _backup = backupService;
        _sessions = sessions;
        _audit = auditLog;
        _log = logger;
    }

    /// <summary>
    /// Falls back to an empty string when the connection has no remote address, so audit records
    /// never get a null IP.
    /// </summary>
    private string ClientIp =>
        HttpContext.Connection.RemoteIpAddress?.ToString() ?? "";

    /// <summary>
    /// GET /api/database/backup — download the SQLite database file.
    /// Requires elevated user permissions.
    /// </summary>
    [HttpGet("backup")]
    [Produces("application/octet-stream")]
    public IActionResult Backup()
    {
        // A non-null guard is the ready-made rejection response. The following lines rely on user
        // being set whenever guard is null.
        var (user, guard) = AuthorizationHelper.Require(Request, _sessions, UserRole.SystemAdmin);
        if (guard != null) return guard;

        _log.LogInformation("[Database] Backup requested by {UserId}.", user!.UserId);

        try
        {
            var stream = _backup.CreateBackupStream();
            // The name carries the UTC time as yyyyMMdd-HHmmss, so repeated downloads get distinct
            // names that sort in time order.
            var filename = $"dalsavik-backup-{DateTime.UtcNow:yyyyMMdd-HHmmss}.db";
            // Success is audited once the stream has been created, before the file is actually
            // sent to the client.
            _audit.TryRecord(new AuditEvent
            {
                Action = "DatabaseBackup",
                UserId = user.UserId,
                UserRole = user.Role.ToString(),
                ResourceType = "Database",
                ResourceId = "dalsavik.db",
                IpAddress = ClientIp,
                Outcome = "Success",
                Detail = "Backup downloaded.",
            });
            // FileStreamResult disposes the stream after writing it, so it is not wrapped in using
            // here.
            return File(stream, "application/octet-stream", filename);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "[Database] Backup failed.");
            _audit.TryRecord(new AuditEvent
            {
                Action = "DatabaseBackup",
                UserId = user.UserId,
                UserRole = user.Role.ToString(),
                ResourceType = "Database",
                ResourceId = "dalsavik.db",
                IpAddress = ClientIp,
                Outcome = "Failure",
                Detail = "Backup failed: " + ex.Message,
            });
            // The exception message is returned to the caller in detail as well as written to the
            // audit trail.
            return StatusCode(500, new { error = "Backup failed.", detail = ex.Message });
        }
    }

    /// <summary>
    /// POST /api/database/restore — replace dalsavik.db with the uploaded file.
    /// Accepts a multipart/form-data upload with a single "file" field — the .db file.
    ///
    /// A full application restart is recommended after restore.
    /// </summary>
    [HttpPost("restore")]
    [RequestSizeLimit(524_288_000)] // 500MB limit
    public async Task<IActionResult> Restore(IFormFile file)
    {
        var (user, guard) = AuthorizationHelper.Require(Request, _sessions, UserRole.SystemAdmin);
        if (guard != null) return guard;

        if (file == null || file.Length == 0)
            return BadRequest(new { error = "No file uploaded." });

        // A SQLite database header alone is 100 bytes, so anything smaller is rejected before the
        // service is called.
        if (file.Length < 100)
            return BadRequest(new { error = "File is too small to be a valid SQLite database." });

        _log.LogWarning("[Database] Restore requested by {UserId}. File: {FileName}, Size: {Size} bytes.", user!.UserId, file.FileName, file.Length);

        try
        {
            await using var stream = file.OpenReadStream();
            // RequestAborted lets a client disconnect cancel the restore. The resulting
            // cancellation exception is not an InvalidOperationException, so it is reported by the
            // generic catch as a 500.
            await _backup.RestoreFromStreamAsync(stream, HttpContext.RequestAborted);

            _audit.TryRecord(new AuditEvent
            {
                Action = "DatabaseRestore",
                UserId = user.UserId,
                UserRole = user.Role.ToString(),
                ResourceType = "Database",
                ResourceId = "dalsavik.db",
                IpAddress = ClientIp,
                Outcome = "Success",
                Detail = $"Restored from '{file.FileName}' ({file.Length} bytes). Restart required.",
            });

            _log.LogWarning("[Database] Restore completed. Application restart recommended.");

            return Ok(new
            {
                success = true,
                message = "Database restored successfully. Please restart the application for changes to take full effect.",
                uploadedFile = file.FileName,
                uploadedSize = file.Length,
                restartRequired = true,
            });
        }
        catch (InvalidOperationException ex)
        {
            _log.LogError(ex, "[Database] Restore failed — invalid file.");
            _audit.TryRecord(new AuditEvent
            {
                Action = "DatabaseRestore",
                UserId = user.UserId,
                UserRole = user.Role.ToString(),
                ResourceType = "Database",
                ResourceId = "dalsavik.db",
                IpAddress = ClientIp,
                Outcome = "Failure",
                Detail = "Invalid file: " + ex.Message,
            });
            return BadRequest(new { error = ex.Message });
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "[Database] Restore failed.");
            _audit.TryRecord(new AuditEvent
            {
                Action = "DatabaseRestore",
                UserId = user.UserId,
                UserRole = user.Role.ToString(),
                ResourceType = "Database",
                ResourceId = "dalsavik.db",
                IpAddress = ClientIp,
                Outcome = "Failure",
                Detail = "Restore failed: " + ex.Message,
            });
            return StatusCode(500, new { error = "Restore failed.", detail = ex.Message });
        }
    }

    /// <summary>
    /// POST /api/database/auto-backup — trigger an immediate auto-backup snapshot.
    /// </summary>
    [HttpPost("auto-backup")]
    public IActionResult SaveAutoBackup()
    {
        var (user, guard) = AuthorizationHelper.Require(Request, _sessions, UserRole.SystemAdmin);
        if (guard != null) return guard;

        // Unlike backup and restore, a failure here is only logged and not written to the audit
        // log.
        try
        {
            _backup.SaveAutoBackup();
            _audit.TryRecord(new AuditEvent
            {
                Action = "DatabaseAutoBackup",
                UserId = user!.UserId,
                UserRole = user.Role.ToString(),
                ResourceType = "Database",
                ResourceId = "dalsavik.db",
                IpAddress = ClientIp,
                Outcome = "Success",
                Detail = "Auto-backup saved.",
            });
            return Ok(new { success = true, message = "Auto-backup saved successfully." });
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "[Database] Auto-backup failed.");
            return StatusCode(500, new { error = "Auto-backup failed.", detail = ex.Message });
        }
    }

    /// <summary>
    /// GET /api/database/status — return info about the current database file.
    /// </summary>
    [HttpGet("status")]
    public IActionResult Status()
    {
        var (_, guard) = AuthorizationHelper.Require(Request, _sessions, UserRole.SystemAdmin);
        if (guard != null) return guard;

        // Each path is checked for existence first. A missing file reports size 0, and a missing
        // backup reports lastAutoBackup as null.
        var dbExists = System.IO.File.Exists(_backup.DatabasePath);
        var bkExists = System.IO.File.Exists(_backup.BackupPath);
        var dbSize = dbExists ? new System.IO.FileInfo(_backup.DatabasePath).Length : 0L;
        var bkSize = bkExists ? new System.IO.FileInfo(_backup.BackupPath).Length : 0L;
        // The "O" format gives an ISO 8601 round-trip timestamp in UTC.
        var bkTime = bkExists ? new System.IO.FileInfo(_backup.BackupPath).LastWriteTimeUtc.ToString("O") : null;

        return Ok(new
        {
            databasePath = _backup.DatabasePath,
            exists = dbExists,
            size = dbSize,
            backupPath = _backup.BackupPath,
            backupExists = bkExists,
            backupSize = bkSize,
            lastAutoBackup = bkTime,
        });
    }
}
