namespace Dalsavik.Core.Connectors;

public enum CapabilityType
{
    /// <summary>
    /// Kinds of capability a connector can expose.
    /// </summary>
    Trigger,
    Condition,
    Action,
    Transform,
    Stateful,
    FlowControl,
    SafetyGate,
    Persistence,
    Integration,
    Observability,
    HumanInTheLoop,
    WorkflowMeta
}

public enum SecurityLevel
{
    /// <summary>
    /// Ordered by rising risk; ArmedRequired pairs with the AwaitingArm step status.
    /// </summary>
    Safe,
    Sensitive,
    Dangerous,
    ArmedRequired
}
