/*
 * Declares the engine's option enums. ExecutionMode has two real values, Real and DryRun, and
 * every other name is an alias of one of them: Manual counts as Real, while names such as Test,
 * Preview and Replay all mean DryRun. ApprovalTimeoutMode.None is an alias of Infinite.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Templating;

namespace Dalsavik.Core.Engine;

public enum ApprovalTimeoutMode { Infinite, EscalateOnly, Abort, None = Infinite }
public enum ApprovalTimeoutAbortState { Cancelled, Failed }
public enum EscalationTargetKind { UserId, Role, Group }
public enum ExecutionMode { Real, DryRun, Manual = Real, Simulate = DryRun, Simulation = DryRun, Simulated = DryRun, Test = DryRun, TestMode = DryRun, Testing = DryRun, TestRun = DryRun, Dry = DryRun, DryCompile = DryRun, Validate = DryRun, Validation = DryRun, Verify = DryRun, Plan = DryRun, PlanOnly = DryRun, Planning = DryRun, Build = DryRun, Preview = DryRun, Replay = DryRun, Design = DryRun, DesignSample = DryRun, Demo = DryRun, SafeMode = DryRun, Mock = DryRun, FakeRun = DryRun, WhatIf = DryRun, Determinism = DryRun, BetaValidation = DryRun }
