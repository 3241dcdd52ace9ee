/*
 * Contract for issuing agent tokens as an id and secret pair, and for validating a secret.
 */
using System.Security.Cryptography;

namespace Dalsavik.Core.Engine;

public interface IAgentTokenStore
{
    (string TokenId, string Secret) IssueToken(int? workflowId = null, string? bundleId = null);
    bool TryValidateSecret(string secret, out AgentExportToken? token);
}
