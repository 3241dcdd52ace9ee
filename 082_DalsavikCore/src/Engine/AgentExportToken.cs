namespace Dalsavik.Core.Engine;

/// <summary>
/// Opaque, short-lived, single-use token binding an agent to one
/// (owner, workflow/bundle) export — decoupling the (potentially large)
/// export data from the session auth token.
/// </summary>
public sealed record AgentExportToken(
    string TokenId,
    string OwnerId,
    int? WorkflowId,
    string? BundleId);
