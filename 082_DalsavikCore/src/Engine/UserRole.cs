namespace Dalsavik.Core.Engine;

/// <summary>
/// Values follow declaration order, so inserting a role shifts the numeric value of every role
/// after it.
/// </summary>
public enum UserRole
{
    Viewer,
    Auditor,
    Operator,
    Supervisor,
    Admin
}

public enum SessionKind
{
    Interactive,
    Agent
}
