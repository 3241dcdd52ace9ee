namespace Dalsavik.Api.Data;

/// <summary>
/// Ambient owner user id that flows with the current asynchronous call context.
/// Null when no owner has been set.
/// </summary>
public static class WorkflowOwnerContext
{
    /// <summary>
    /// AsyncLocal makes a value set in one request's async flow invisible to concurrent requests;
    /// child tasks see the value as it was when they started.
    /// </summary>
    private static readonly AsyncLocal<string?> Current = new();
    public static string? OwnerUserId { get => Current.Value; set => Current.Value = value; }
}
