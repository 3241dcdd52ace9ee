/*
 * Turns a sub-workflow id into graph JSON. It loads the saved workflow from the repository and
 * returns null when none exists; otherwise it passes the stored GraphJson through the secret
 * service so callers get the decrypted form.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Persistence;
using Dalsavik.Core.Security;

namespace Dalsavik.Api.Engine;

/// <summary>
/// Concrete <see cref="ISubWorkflowProvider"/> that loads and decrypts sub-workflow graphs
/// from the persistence layer.
/// </summary>
public sealed class RepositorySubWorkflowProvider : ISubWorkflowProvider
{
    private readonly IWorkflowRepository _repo;
    private readonly IWorkflowSecretService _secrets;

    public RepositorySubWorkflowProvider(IWorkflowRepository repo, IWorkflowSecretService secrets)
    {
        _repo = repo;
        _secrets = secrets;
    }

    public async Task<string?> GetGraphJsonAsync(int workflowId, CancellationToken ct = default)
    {
        var saved = await _repo.GetByIdAsync(workflowId);
        if (saved is null)
            return null;

        return _secrets.DecryptSecrets(saved.GraphJson);
    }
}
