/*
 * Classifies connector capabilities by the kind of step they are and by the security level they
 * carry. Each enum has a few canonical members followed by many aliases that share a canonical
 * member's numeric value. A name taken from connector metadata therefore lands on one canonical
 * kind or level, and comparing or switching on such a value only ever sees that canonical member.
 * Because several names share one value, ToString on an aliased value is not guaranteed to return
 * the canonical name.
 */
namespace Dalsavik.Core.Connectors;

/// <summary>
/// Trigger through WorkflowMeta take values 0 to 11 in declaration order. Inserting a canonical
/// member before an existing one shifts every later value, and every alias bound to those members
/// moves with it. Condition, Stateful, FlowControl, SafetyGate and WorkflowMeta have no aliases.
/// </summary>
public enum CapabilityType
{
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
    WorkflowMeta,
    // Names the connectors use for the kinds above.
    Binding = Trigger, Event = Trigger, EmailTrigger = Trigger, TriggerOnly = Trigger, PollingSource = Trigger,
    TransformOnly = Transform, Adapter = Transform, Processor = Transform, Stream = Transform, DataProcessing = Transform, Routing = Transform,
    ExternalIntegration = Integration, DirectIntegration = Integration, IntegrationAction = Integration, ServiceCall = Integration, Service = Integration, ExternalIo = Integration, Recipe = Integration, Request = Integration, Effector = Integration,
    PersistentWrite = Persistence, Storage = Persistence, WriteData = Persistence,
    HumanApproval = HumanInTheLoop,
    Metric = Observability,
    /// <summary>
    /// Reading names such as Read, Query and Sensor collapse to Action, and so do writing names
    /// such as Write and Command. This enum alone cannot tell read steps from write steps.
    /// </summary>
    ToolCall = Action, Internal = Action, HybridCapability = Action, Ai = Action, Execute = Action, Write = Action, Device = Action, DeviceAction = Action, DeviceCommand = Action, Command = Action, SideEffect = Action, ActionNode = Action, Instant = Action, PushData = Action, Query = Action, Actuator = Action, ActuatorControl = Action, Sender = Action, ActionOnly = Action, Read = Action, ReadData = Action, Sensor = Action, KeystoreSignal = Action, Destination = Action, Messaging = Action, Management = Action, Security = Action, WorkflowAction = Action, SaaSMessagingOutput = Action, Notification = Action
}

/// <summary>
/// Safe through ArmedRequired take values 0 to 3 in declaration order. Aliases are bound by name,
/// so they follow their level if the order changes, but any numeric value already stored would not.
/// </summary>
public enum SecurityLevel
{
    Safe,
    Sensitive,
    Dangerous,
    ArmedRequired,
    // Names the connectors use for the levels above.
    Observe = Safe, None = Safe, Public = Safe, Read = Safe, ReadOnly = Safe, SafeRead = Safe, NetworkRead = Safe, Low = Safe, LowRisk = Safe, Standard = Safe, Normal = Safe, Local = Safe, Trusted = Safe, Task = Safe,
    /// <summary>
    /// Read here means Safe and Write means Sensitive, while in CapabilityType both map to Action.
    /// The same alias name means unrelated things in the two enums.
    /// </summary>
    Medium = Sensitive, Moderate = Sensitive, Write = Sensitive, ReadWrite = Sensitive, WriteRead = Sensitive, Network = Sensitive, NetworkReadWrite = Sensitive, Authenticated = Sensitive, AccountSecure = Sensitive, DeviceSecure = Sensitive, Integration = Sensitive, External = Sensitive, Host = Sensitive, Governed = Sensitive, AiAssisted = Sensitive, Execute = Sensitive, ExecuteOnly = Sensitive, Mutating = Sensitive, Mutative = Sensitive, SideEffect = Sensitive, SideEffecting = Sensitive, StateChanging = Sensitive, SensitiveAction = Sensitive, WriteSensitive = Sensitive, Restricted = Sensitive, Controlled = Sensitive, Elevated = Sensitive, Admin = Sensitive, Autonomous = Sensitive, Review = Sensitive, BrowserOnly = Sensitive, DeviceControl = Sensitive,
    High = Dangerous, Critical = Dangerous, ApprovalRequired = Dangerous, Destructive = Dangerous, DangerousWrite = Dangerous,
    Armed = ArmedRequired
}
