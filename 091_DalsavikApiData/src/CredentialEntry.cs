/*
 * Holds two data shapes for stored credentials. The entry carries the encrypted value, while the
 * summary leaves out the value and the creation time.
 */
namespace Dalsavik.Api.Data;

public class CredentialEntry
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public CredentialType Type { get; set; }
    public string EncryptedValue { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public class CredentialSummary
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public CredentialType Type { get; set; }
    public DateTime UpdatedAt { get; set; }
}
