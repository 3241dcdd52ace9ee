/*
 * For one owner, loads that owner's agent registrations and their snapshots, then removes each
 * registration with no snapshot or a heartbeat older than the cutoff. Each removal also drops its
 * snapshot, heartbeat logs and queued commands. Everything is saved in a single SaveChangesAsync
 * call. CountActiveAsync separately counts active registrations without purging.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Dalsavik.Cloud.Data;

namespace Dalsavik.Cloud.Services;

/// <summary>
/// Removes agent registrations that have no snapshot or whose last heartbeat is older
/// than the offline threshold.
/// </summary>
public static class RuntimeInstanceMaintenance
{
    /// <summary>Default grace period after the last heartbeat before a registration is purged.</summary>
    public static readonly TimeSpan DefaultOfflineThreshold = TimeSpan.FromSeconds(90);

    public static async Task<int> PurgeStaleAsync(
        DalsavikCloudDbContext db,
        string ownerId,
        TimeSpan? offlineThreshold = null,
        ILogger? log = null,
        CancellationToken ct = default)
    {
        // A blank owner returns zero without querying.
        if (string.IsNullOrWhiteSpace(ownerId))
            return 0;

        // With the default 90 seconds, a heartbeat 91 seconds old is purged and one exactly 90
        // seconds old is kept, since the check below uses >=.
        var cutoff = DateTime.UtcNow - (offlineThreshold ?? DefaultOfflineThreshold);
        var instances = await db.RuntimeInstances
            .Where(i => i.OwnerId == ownerId)
            .ToListAsync(ct);

        if (instances.Count == 0)
            return 0;

        var instanceIds = instances.Select(i => i.InstanceId).ToList();
        // ToDictionaryAsync throws if two snapshots share an InstanceId.
        var snapshots = await db.RuntimeSnapshots
            .Where(s => instanceIds.Contains(s.InstanceId))
            .ToDictionaryAsync(s => s.InstanceId, ct);

        var removed = 0;

        foreach (var inst in instances)
        {
            if (!snapshots.TryGetValue(inst.InstanceId, out var snap))
            {
                await RemoveInstanceGraphAsync(db, inst, ct);
                removed++;
                continue;
            }

            if (CloudDateTime.AsUtc(snap.LastHeartbeatAt) >= cutoff)
                continue;

            await RemoveInstanceGraphAsync(db, inst, ct);
            removed++;
        }

        if (removed > 0)
        {
            // Nothing is saved when nothing was removed; otherwise all removals commit together.
            await db.SaveChangesAsync(ct);
            log?.LogInformation(
                "[RuntimeInstances] Purged {Count} stale agent registration(s) for owner {OwnerId}.",
                removed, ownerId);
        }

        return removed;
    }

    /// <summary>
    /// Stale registrations still flagged active are counted unless PurgeStaleAsync runs first.
    /// </summary>
    public static Task<int> CountActiveAsync(DalsavikCloudDbContext db, string ownerId, CancellationToken ct = default) =>
        db.RuntimeInstances
            .Where(i => i.OwnerId == ownerId && i.IsActive)
            .CountAsync(ct);

    private static async Task RemoveInstanceGraphAsync(
        DalsavikCloudDbContext db,
        RuntimeInstance inst,
        CancellationToken ct)
    {
        // The snapshot is usually already tracked from the dictionary load, so FindAsync can
        // return it without another query.
        var snap = await db.RuntimeSnapshots.FindAsync([inst.InstanceId], ct);
        if (snap != null)
            db.RuntimeSnapshots.Remove(snap);

        // RemoveRange enumerates the query, loading the rows and marking them deleted until the
        // caller saves.
        var logs = db.HeartbeatLogs.Where(h => h.InstanceId == inst.InstanceId);
        db.HeartbeatLogs.RemoveRange(logs);

        var cmds = db.CommandQueue.Where(c => c.InstanceId == inst.InstanceId);
        db.CommandQueue.RemoveRange(cmds);

        db.RuntimeInstances.Remove(inst);
    }
}
