namespace Dalsavik.Core.Security;

/// <summary>
/// Encrypts sensitive setting values within a workflow graph JSON before persistence,
/// and decrypts them on read or at execution time. Sensitive settings are identified
/// by the <c>IsSensitive</c> flag on the node type's setting definition.
/// </summary>
public interface IWorkflowSecretService
{
    /// <summary>
    /// Scans the graph JSON and encrypts any sensitive setting values (those
    /// belonging to node types marked <c>IsSensitive</c>). Returns the graph
    /// JSON with secrets replaced by encrypted tokens.
    /// </summary>
    string EncryptSecrets(string graphJson);

    /// <summary>
    /// Scans the graph JSON and replaces sensitive setting values with masked
    /// placeholders. Used when returning workflow data to clients who should
    /// not see raw secrets in the browser.
    /// </summary>
    string MaskSecrets(string graphJson);

    /// <summary>
    /// Scans the graph JSON and decrypts any sensitive setting values that
    /// carry the encrypted prefix. Returns the graph JSON with secrets in
    /// plaintext — used only at workflow execution time.
    /// </summary>
    string DecryptSecrets(string graphJson);
}
