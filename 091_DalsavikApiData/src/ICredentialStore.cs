namespace Dalsavik.Api.Data;

/// <summary>
/// Names the kinds of stored credential; OAuth2ClientCreds is the kind GetOAuth2TokenAsync works
/// with.
/// </summary>
public enum CredentialType
{
    ApiKey,
    BearerToken,
    BasicAuth,
    OAuth2ClientCreds,
    ConnectionString,
    Certificate,
    Custom
}

/// <summary>
/// Plain values are looked up by name, while get and delete take the integer ID, so callers need to
/// know which key each member expects.
/// </summary>
public interface ICredentialStore
{
    /// <summary>Returns all credential metadata.</summary>
    Task<IEnumerable<CredentialSummary>> ListAsync();

    /// <summary>
    /// Loads a credential by its integer ID.
    /// Returns <c>null</c> when the credential does not exist.
    /// </summary>
    Task<CredentialEntry?> GetByIdAsync(int id);

    /// <summary>
    /// Saves a credential.
    /// </summary>
    Task<CredentialEntry> SaveAsync(SaveCredentialRequest request);

    /// <summary>Deletes a credential by its integer ID.</summary>
    Task DeleteAsync(int id);

    /// <summary>
    /// Returns the plain-text value stored under <paramref name="name"/>,
    /// or <c>null</c> when the credential does not exist.
    /// </summary>
    Task<string?> GetPlainValueAsync(string name);

    /// <summary>
    /// Returns an access token for an OAuth2 Client Credentials credential,
    /// or <c>null</c> when none can be obtained.
    /// </summary>
    Task<string?> GetOAuth2TokenAsync(string credentialName, CancellationToken ct = default);
}
