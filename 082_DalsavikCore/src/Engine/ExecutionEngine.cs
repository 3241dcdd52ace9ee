using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Expressions;
using Dalsavik.Core.Templating;

namespace Dalsavik.Core.Engine;

/// <summary>
/// Settings for approval timeouts, escalation and run mode.
/// </summary>
public enum ApprovalTimeoutMode { Infinite, EscalateOnly, Abort }
public enum ApprovalTimeoutAbortState { Cancelled, Failed }
public enum EscalationTargetKind { UserId, Role, Group }
/// <summary>
/// DryRun is the alternative to Real execution.
/// </summary>
public enum ExecutionMode { Real, DryRun }
