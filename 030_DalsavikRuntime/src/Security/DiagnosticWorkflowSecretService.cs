using Dalsavik.Core.Security;

namespace Dalsavik.Runtime.Security;

/// <summary>
/// The exported graph is already plaintext (export decrypts node secrets), and the Runtime holds
/// no encryption key: secrets pass through unchanged. <see cref="AuditGraph"/> logs settings that
/// still carry the encrypted prefix, which cannot work here.
/// </summary>
public sealed class DiagnosticWorkflowSecretService(ILogger<DiagnosticWorkflowSecretService> log) : IWorkflowSecretService
{
    public string EncryptSecrets(string graphJson) => graphJson;

    public string MaskSecrets(string graphJson) => graphJson;

    public string DecryptSecrets(string graphJson) => graphJson;

    public void AuditGraph(string graphJson, string label)
    {
        try
        {
            foreach (var issue in GraphSecretAuditor.FindEncryptedFields(graphJson))
                log.LogWarning(
                    "[Secrets] {Label}: node {NodeId} ({NodeType}) setting '{Setting}' is still encrypted ({Reason}); re-export the workflow.",
                    label, issue.NodeId, issue.NodeType, issue.SettingName, issue.Reason);
        }
        catch (Exception ex)
        {
            log.LogDebug(ex, "[Secrets] Could not audit graph for {Label}.", label);
        }
    }
}
