using Microsoft.EntityFrameworkCore;
using Dalsavik.Cloud.Data;
using Dalsavik.Core.Persistence;
using Dalsavik.Core.Security;

namespace Dalsavik.Cloud.Engine;

/// <summary>
/// Shared internal workflow lookup for Cloud startup agents that must use the saved
/// <see cref="DalsavikCloudDbContext.CloudWorkflows"/> rows directly instead of the
/// tenant-scoped API wrapper in <c>Dalsavik.Cloud.Server</c>.
/// </summary>
public sealed class CloudSystemWorkflowAccess(
    DalsavikCloudDbContext db,
    IWorkflowSecretService secrets)
{
    public async Task<SavedWorkflow?> GetByIdAsync(int workflowId, CancellationToken ct = default)
    {
        // No tracking, since the row is only read and copied into a new SavedWorkflow.
        var row = await db.CloudWorkflows.AsNoTracking()
            .FirstOrDefaultAsync(w => w.Id == workflowId, ct);
        // Returns null for an unknown id; no tenant filter applies here, so any saved workflow can
        // be read.
        if (row is null)
        {
            return null;
        }

        return new SavedWorkflow
        {
            Id = row.Id,
            Name = row.Name,
            GraphJson = secrets.DecryptSecrets(row.GraphJson),
            CreatedAt = row.CreatedAt,
            UpdatedAt = row.UpdatedAt,
            IsActive = row.IsActive,
            ExecutionPolicyJson = row.ExecutionPolicyJson,
            TriggerConfigJson = row.TriggerConfigJson,
            Version = row.Version,
            LifecycleState = row.LifecycleState,
            ValidatedAt = row.ValidatedAt,
            SafetyConfirmationRef = row.SafetyConfirmationRef
        };
    }
}
