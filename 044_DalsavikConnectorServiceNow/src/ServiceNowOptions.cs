/*
 * Settings read by the token provider: the instance base URL plus the client and user credentials
 * sent in the password grant. Each defaults to an empty string.
 */
namespace Dalsavik.Connector.ServiceNow;

public sealed class ServiceNowOptions
{
    public string InstanceUrl { get; set; } = string.Empty;

    public string ClientId { get; set; } = string.Empty;

    public string ClientSecret { get; set; } = string.Empty;

    public string Username { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;
}
