/*
 * Carries the fields for saving a credential. Id is optional, and every string defaults to empty
 * rather than null.
 */
namespace Dalsavik.Api.Data;

public class SaveCredentialRequest
{
    public int? Id { get; set; }
    public CredentialType Type { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string PlainValue { get; set; } = string.Empty;
}
