/*
 * Settings for reaching and binding to a directory server: host, port defaulting to 389, bind
 * credentials, SSL flag and base DN.
 */
namespace Dalsavik.Connectors.ActiveDirectory;

public sealed record ActiveDirectoryConnectionOptions
{
    public required string Host { get; init; }
    public int Port { get; init; } = 389;
    public required string BindDn { get; init; }
    public required string BindPassword { get; init; }
    public bool UseSsl { get; init; }
    public string BaseDn { get; init; } = string.Empty;
}
