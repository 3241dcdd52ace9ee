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
    Admin,
    // None ranks below every role; it sits outside the ordered values.
    None = -1,
    Student = Viewer, Proctor = Auditor, Teacher = Operator, Designer = Operator, Submitter = Operator, ReadWrite = Operator, Integrator = Supervisor, Administrator = Admin, SystemAdmin = Admin, Owner = Admin
}

public enum SessionKind
{
    Interactive,
    Agent,
    User = Interactive
}
