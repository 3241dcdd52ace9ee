/*
 * Holds the token, identity and role of a validated dashboard user; ValidatedAtUtc is the UTC
 * creation time unless an initializer sets it.
 */
using Dalsavik.Core.Engine;

namespace Dalsavik.Runtime.Security;

public sealed class RuntimeDashboardUserSession
{
   public string Token { get; init; } = "";
   public string UserId { get; init; } = "";
   public string Email { get; init; }
   public string DisplayName { get; init; } = "";
   public UserRole Role { get; init; }
   public DateTime ValidatedAtUtc { get; init; } = DateTime.UtcNow;
}
