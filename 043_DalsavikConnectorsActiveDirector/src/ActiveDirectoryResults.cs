/*
 * Outcome of an authentication attempt or a directory change: a success flag plus an optional
 * error message.
 */
namespace Dalsavik.Connectors.ActiveDirectory;

public sealed record ActiveDirectoryAuthenticateResult
{
    public bool Authenticated { get; init; }
    public string? Error { get; init; }
}

public sealed record ActiveDirectoryModifyResult
{
    public bool Success { get; init; }
    public string? Error { get; init; }
}
