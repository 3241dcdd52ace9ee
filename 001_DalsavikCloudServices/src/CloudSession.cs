/*
 * Holds one signed-in session: its token, the user it belongs to, display name, role, and creation
 * and expiry times, plus whether it is an agent session and which agent it is bound to.
 */
using Dalsavik.Core.Security;
using Dalsavik.MachineLearning.Chat;
using Dalsavik.MachineLearning.Chat.Ai;
using Dalsavik.MachineLearning.Chat.Templates;

namespace Dalsavik.Cloud.Services;

public sealed class CloudSession
{
    public string Token { get; init; } = "";
    public string UserId { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Role { get; init; } = "Operator";  // "Admin" | "Operator"
    public DateTime ExpiresAt { get; init; }
    public DateTime CreatedAt { get; init; }
    // Agent binding
    public bool IsAgentSession { get; init; }
    public string? BoundAgentId { get; init; }
}
