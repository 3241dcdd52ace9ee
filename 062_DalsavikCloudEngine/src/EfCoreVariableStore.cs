/*
 * Keeps workflow variables as database rows matched by workflow id and key. Reads and listings use
 * untracked queries. SetAsync loads a tracked row and either updates the first match or adds a new
 * row, then saves. DeleteAsync removes matching rows directly in the database.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Dalsavik.Cloud.Data;
using Dalsavik.Core.Persistence;

namespace Dalsavik.Cloud.Engine;

/// <summary>
/// EF Core-backed <see cref="IVariableStore"/> that persists workflow variables to
/// the Cloud domain database, so variables survive across process restarts and are
/// accessible from all engine hosts.
/// </summary>
public sealed class EfCoreVariableStore(DalsavikCloudDbContext db, ILogger<EfCoreVariableStore> logger) : IVariableStore
{
    /// <inheritdoc />
    public async Task<string?> GetAsync(int workflowId, string key, CancellationToken ct = default)
    {
        // Returns null when no row matches the workflow id and key.
        var variable = await db.CloudWorkflowVariables
            .AsNoTracking()
            .FirstOrDefaultAsync(v => v.WorkflowId == workflowId && v.Key == key, ct);
        return variable?.Value;
    }

    /// <inheritdoc />
    public async Task SetAsync(int workflowId, string key, string value, CancellationToken ct = default)
    {
        logger.LogDebug(
            "[Variables] Set workflowId={WorkflowId} key='{Key}'",
            workflowId,
            key);

        // Tracked query, so the field changes made below on the loaded row are written by
        // SaveChangesAsync.
        var existing = await db.CloudWorkflowVariables
            .FirstOrDefaultAsync(v => v.WorkflowId == workflowId && v.Key == key, ct);

        var now = DateTime.UtcNow;

        if (existing is null)
        {
            db.CloudWorkflowVariables.Add(new CloudWorkflowVariable
            {
                WorkflowId = workflowId,
                Key = key,
                Value = value,
                UpdatedAt = now
            });
        }
        else
        {
            existing.Value = value;
            existing.UpdatedAt = now;
        }

        await db.SaveChangesAsync(ct);
    }

    /// <inheritdoc />
    public async Task DeleteAsync(int workflowId, string key, CancellationToken ct = default)
    {
        // Issues one delete statement without loading rows; it bypasses the change tracker and
        // completes normally when nothing matches.
        await db.CloudWorkflowVariables
            .Where(v => v.WorkflowId == workflowId && v.Key == key)
            .ExecuteDeleteAsync(ct);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<WorkflowVariable>> ListAsync(int workflowId, CancellationToken ct = default)
    {
        // Ordering by key gives a stable result; an unknown workflow id yields an empty list.
        var variables = await db.CloudWorkflowVariables
            .AsNoTracking()
            .Where(v => v.WorkflowId == workflowId)
            .OrderBy(v => v.Key)
            .ToListAsync(ct);

        return variables
            .Select(v => new WorkflowVariable(v.WorkflowId, v.Key, v.Value, v.UpdatedAt))
            .ToList();
    }
}
