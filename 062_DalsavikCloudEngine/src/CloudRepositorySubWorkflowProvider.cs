using Dalsavik.Core.Connectors;
using Dalsavik.Core.Persistence;
using Dalsavik.Core.Security;

namespace Dalsavik.Cloud.Engine;

/// <summary>
/// Cloud <see cref="ISubWorkflowProvider"/> that resolves referenced workflows through
/// the active execution's <see cref="IWorkflowRepository"/> and decrypts their secrets.
/// </summary>
public sealed class CloudRepositorySubWorkflowProvider(
    IWorkflowRepository repo,
    IWorkflowSecretService secrets) : ISubWorkflowProvider
{
    public async Task<string?> GetGraphJsonAsync(int workflowId, CancellationToken ct = default)
    {
        // The token is not passed on, so cancellation is not observed during this lookup.
        var wf = await repo.GetByIdAsync(workflowId);
        // A missing workflow returns null instead of throwing, leaving the caller to decide how to
        // handle the broken reference.
        return wf is null ? null : secrets.DecryptSecrets(wf.GraphJson);
    }
}
