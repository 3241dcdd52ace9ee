namespace Dalsavik.Connectors.Outlook;

/// <summary>
/// Microsoft Graph app-only (client-credentials) connection for one mailbox. The two base
/// addresses default to the public Graph and Entra ID login hosts.
/// </summary>
public sealed record GraphConnectionOptions
{
    public required string TenantId { get; init; }
    public required string ClientId { get; init; }
    public required string ClientSecret { get; init; }
    public required string MailboxUser { get; init; }
    public string GraphBaseUrl { get; init; } = "https://graph.microsoft.com";
    public string LoginBaseUrl { get; init; } = "https://login.microsoftonline.com";
}
