/*
 * Mutable carrier for a user ID and a password.
 */
namespace Dalsavik.Runtime.Dashboard;

public sealed class AgentPairRequest
{
    /// <summary>
    /// Both properties start as empty strings, not null.
    /// </summary>
    public string UserId { get; set; } = "";
    public string Password { get; set; } = "";
}
