/*
 * Writes, reads and deletes audit rows through one injected EF Core context, catching persistence
 * failures and logging them as warnings instead of throwing. TryRecord maps an AuditEvent to a
 * CloudAuditEvent and saves at once, Query builds a filtered, newest-first read, and TryDelete
 * loads a row by id before removing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Logging;
using Dalsavik.Cloud.Data;
using Dalsavik.Cloud.Services.Audit;

namespace Dalsavik.Cloud.Services;

/// <summary>
/// EF Core-backed audit log.
/// <para>
/// Persists audit events to the <c>CloudAuditEvents</c> set of the cloud
/// database context and allows querying and deleting them.
/// </para>
/// </summary>
public sealed class EfCoreAuditLog
{
    private readonly DalsavikCloudDbContext          _db;
    private readonly ILogger<EfCoreAuditLog>       _logger;

    public EfCoreAuditLog(DalsavikCloudDbContext db, ILogger<EfCoreAuditLog> logger)
    {
        _db     = db;
        _logger = logger;
    }

    public void TryRecord(AuditEvent e)
    {
        // Declared outside the try so the catch can detach a failed entity; left in the Added
        // state, it would be inserted again by the next SaveChanges on this shared context.
        EntityEntry<CloudAuditEvent>? entry = null;
        try
        {
            // Null fields become empty strings and a null Outcome becomes "Success", so a recorded
            // event never holds nulls in these columns.
            entry = _db.CloudAuditEvents.Add(new CloudAuditEvent
            {
                TimestampUtc = e.TimestampUtc,
                UserId       = e.UserId       ?? string.Empty,
                UserRole     = e.UserRole      ?? string.Empty,
                Action       = e.Action,
                ResourceType = e.ResourceType  ?? string.Empty,
                ResourceId   = e.ResourceId    ?? string.Empty,
                IpAddress    = e.IpAddress     ?? string.Empty,
                Outcome      = e.Outcome       ?? "Success",
                Detail       = e.Detail        ?? string.Empty,
            });
            // SaveChanges commits every pending change this context tracks, not only the new audit
            // row.
            _db.SaveChanges();
        }
        catch (Exception ex)
        {
            if (entry is not null) entry.State = EntityState.Detached;
            _logger.LogWarning(ex, "Failed to persist audit event {Action}", e.Action);
        }
    }

    public IReadOnlyList<AuditEvent> Query(
        string? userId     = null,
        string? action     = null,
        string? resourceId = null,
        int     limit      = 200)
    {
        // AsNoTracking keeps query results out of the change tracker, so they are never saved
        // back.
        IQueryable<CloudAuditEvent> q = _db.CloudAuditEvents.AsNoTracking();

        // A null, empty or whitespace filter adds no condition; userId " " matches every user.
        if (!string.IsNullOrWhiteSpace(userId))     q = q.Where(e => e.UserId     == userId);
        if (!string.IsNullOrWhiteSpace(action))     q = q.Where(e => e.Action     == action);
        if (!string.IsNullOrWhiteSpace(resourceId)) q = q.Where(e => e.ResourceId == resourceId);

        // The limit is clamped to 1–1000: 0 returns one row, 5000 returns at most 1000.
        return q.OrderByDescending(e => e.TimestampUtc)
                .Take(Math.Clamp(limit, 1, 1000))
                .Select(e => new AuditEvent
                {
                    Id           = e.Id,
                    TimestampUtc = e.TimestampUtc,
                    UserId       = e.UserId,
                    UserRole     = e.UserRole,
                    Action       = e.Action,
                    ResourceType = e.ResourceType,
                    ResourceId   = e.ResourceId,
                    IpAddress    = e.IpAddress,
                    Outcome      = e.Outcome,
                    Detail       = e.Detail,
                })
                .ToList();
    }

    public bool TryDelete(long id)
    {
        try
        {
            var row = _db.CloudAuditEvents.FirstOrDefault(e => e.Id == id);
            // Returns false both when no row has this id and when the delete throws.
            if (row is null) return false;
            _db.CloudAuditEvents.Remove(row);
            _db.SaveChanges();
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete audit event {Id}", id);
            return false;
        }
    }
}
