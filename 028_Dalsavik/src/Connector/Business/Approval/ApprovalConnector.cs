/*
 * Declares the approval connector's five capabilities, with their settings and output schemas, and
 * implements executors that create and check approval requests. Each executor reads node settings
 * and lets a JSON object from the upstream step fill values left empty. In dry-run mode it returns
 * a placeholder result without touching storage. In live mode the request executor validates title
 * and approver, writes the request to the shared ApprovalStore.Instance, then sends a notification
 * built from the device's notification settings. The check executor looks the request up by id in
 * the same store and returns what it finds.
 */
using Dalsavik.Core.Engine;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Business.Approval;

/// <summary>
/// Approval connector — human approval checkpoints inside workflows.
///
/// Approvers are notified in Studio (Jobs → Approvals) or on the runtime
/// agent dashboard (/approvals). Optional webhook/email notifications can be
/// enabled on the device instance settings.
/// </summary>
public sealed class ApprovalConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// This literal must equal the ConnectorId each executor below repeats, or the executors will
    /// not line up with this connector.
    /// </summary>
    public override string ConnectorId => "approval";
    public override string DisplayName => "Approval Gate";
    public override string Icon => "✅";
    public override string Color => "#d97706";
    public override string Description =>
        "Human approval gates for purchase orders, access requests, and document sign-offs. " +
        "Pending requests appear in Studio (Jobs → Approvals) and on the runtime dashboard (/approvals).";

    public override bool SupportsCloudExecution => true;

    /// <summary>
    /// The list is rebuilt on every read. Each setting Name is the key an executor reads from
    /// node.Settings, so renaming one here without changing the matching GetValueOrDefault call
    /// leaves that value at its fallback. Check and list are ReadOnly and side-effect free, while
    /// request, decide and escalate are External. In the list capability, the empty-string status
    /// option stands for all statuses. The Outputs fields used below are static, so they are
    /// initialized before any instance reads this property.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new CapabilityContract
        {
            CapabilityId = "requestApproval",
            DisplayName = "Request Approval",
            Icon = "🙋",
            Color = "#d97706",
            Category = "business",
            CapabilityType = CapabilityType.Command,
            SecurityLevel = SecurityLevel.External,
            HasInput = true,
            HasOutput = true,
            Description =
                "Creates a new approval request. The approver sees it in Studio (Jobs → Approvals) or on the " +
                "runtime agent dashboard at /approvals.",
            Settings = new SettingDefinition[]
            {
                new() { Name = "title", Label = "Approval Title", Type = "text", Required = true,
                        RuntimeConfigurable = true, Placeholder = "Purchase Order Approval — $5,000" },
                new() { Name = "description", Label = "Description / Context", Type = "textarea",
                        RuntimeConfigurable = true, Placeholder = "Requesting approval for purchasing 10 laptops for the dev team" },
                new() { Name = "approver", Label = "Approver (name or email)", Type = "text", Required = true,
                        RuntimeConfigurable = true, Placeholder = "manager@company.com" },
                new() { Name = "priority", Label = "Priority", Type = "select", DefaultValue = "normal",
                        Options = new List<SettingOption>
                        {
                            new() { Value = "low", Label = "Low — no rush" },
                            new() { Value = "normal", Label = "Normal" },
                            new() { Value = "high", Label = "High — needs attention soon" },
                            new() { Value = "urgent", Label = "Urgent — immediate action required" }
                        }},
                new() { Name = "expiresInHours", Label = "Expires In (hours, 0 = no expiry)", Type = "number", DefaultValue = "72",
                        RuntimeConfigurable = true },
                new() { Name = "category", Label = "Category", Type = "select", DefaultValue = "general",
                        Options = new List<SettingOption>
                        {
                            new() { Value = "general", Label = "General" },
                            new() { Value = "purchase", Label = "Purchase / Expense" },
                            new() { Value = "access", Label = "Access / Permission" },
                            new() { Value = "document", Label = "Document Sign-off" },
                            new() { Value = "change", Label = "Change Request" }
                        }},
                new() { Name = "contextData", Label = "Attached Data (JSON)", Type = "textarea",
                        Placeholder = "{\"orderId\": \"PO-123\", \"amount\": 5000, \"vendor\": \"Dell\"}" }
            },
            OutputsSchema = RequestOutputs
        },
        new CapabilityContract
        {
            CapabilityId = "checkApproval",
            DisplayName = "Check Approval Status",
            Icon = "🔍",
            Color = "#d97706",
            Category = "business",
            CapabilityType = CapabilityType.Command,
            SecurityLevel = SecurityLevel.ReadOnly,
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = true,
            Description =
                "Checks the current status of an approval request. Returns whether it has been approved, " +
                "rejected, or is still pending. Use in a loop with a delay to poll for approval.",
            Settings = new SettingDefinition[]
            {
                new() { Name = "approvalId", Label = "Approval ID", Type = "text", Required = true,
                        Placeholder = "Approval ID from the Request Approval step" }
            },
            OutputsSchema = CheckOutputs
        },
        new CapabilityContract
        {
            CapabilityId = "decideApproval",
            DisplayName = "Decide Approval",
            Icon = "✔️",
            Color = "#059669",
            Category = "business",
            CapabilityType = CapabilityType.Command,
            SecurityLevel = SecurityLevel.External,
            HasInput = true,
            HasOutput = true,
            Description =
                "Records an approver decision on a pending request. Use from an inbox integration, webhook, or manual workflow step.",
            Settings = new SettingDefinition[]
            {
                new() { Name = "approvalId", Label = "Approval ID", Type = "text", Required = true,
                        Placeholder = "Approval ID from Request Approval step" },
                new() { Name = "decision", Label = "Decision", Type = "select", Required = true,
                        Options = new List<SettingOption>
                        {
                            new() { Value = "approved", Label = "Approved" },
                            new() { Value = "rejected", Label = "Rejected" }
                        }},
                new() { Name = "comments", Label = "Comments", Type = "textarea",
                        Placeholder = "Optional notes for the requester" },
                new() { Name = "decidedBy", Label = "Decided By", Type = "text", DefaultValue = "workflow",
                        Placeholder = "Approver name or email (for audit trail)" }
            },
            OutputsSchema = DecideOutputs
        },
        new CapabilityContract
        {
            CapabilityId = "listPendingApprovals",
            DisplayName = "List Approval Requests",
            Icon = "📋",
            Color = "#0ea5e9",
            Category = "business",
            CapabilityType = CapabilityType.Command,
            SecurityLevel = SecurityLevel.ReadOnly,
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = true,
            Description =
                "Lists approval requests filtered by approver and status. Use to build inboxes, dashboards, or scheduled reminders.",
            Settings = new SettingDefinition[]
            {
                new() { Name = "approver", Label = "Approver (email or name)", Type = "text",
                        Placeholder = "manager@company.com — leave blank for all" },
                new() { Name = "status", Label = "Status Filter", Type = "select", DefaultValue = "pending",
                        Options = new List<SettingOption>
                        {
                            new() { Value = "pending", Label = "Pending only" },
                            new() { Value = "approved", Label = "Approved" },
                            new() { Value = "rejected", Label = "Rejected" },
                            new() { Value = "", Label = "All statuses" }
                        }},
                new() { Name = "maxResults", Label = "Max Results", Type = "number", DefaultValue = "50" }
            },
            OutputsSchema = ListOutputs
        },
        new CapabilityContract
        {
            CapabilityId = "escalateApproval",
            DisplayName = "Escalate Approval",
            Icon = "⬆️",
            Color = "#d97706",
            Category = "business",
            CapabilityType = CapabilityType.Command,
            SecurityLevel = SecurityLevel.External,
            HasInput = true,
            HasOutput = true,
            Description =
                "Escalates a pending approval to a different approver. Use when the original approver has not " +
                "responded within the expected timeframe.",
            Settings = new SettingDefinition[]
            {
                new() { Name = "approvalId", Label = "Approval ID", Type = "text", Required = true,
                        Placeholder = "Approval ID to escalate" },
                new() { Name = "newApprover", Label = "Escalate To (name or email)", Type = "text", Required = true,
                        Placeholder = "director@company.com" },
                new() { Name = "reason", Label = "Escalation Reason", Type = "textarea",
                        Placeholder = "Original approver did not respond within 48 hours" }
            },
            OutputsSchema = EscalateOutputs
        }
    ];

    /// <summary>
    /// Keys mirror the anonymous object the request executor returns, and the values are
    /// human-readable type descriptions, not data. The dry-run result also carries
    /// isDryRunPlaceholder, which is not listed here.
    /// </summary>
    private static readonly Dictionary<string, object?> RequestOutputs = new()
    {
        ["approvalId"] = "string — unique approval request identifier",
        ["title"] = "string — approval request title",
        ["status"] = "string — initial status ('pending')",
        ["approver"] = "string — designated approver",
        ["createdAt"] = "string — ISO 8601 creation time",
        ["expiresAt"] = "string — ISO 8601 expiration time (if set)",
        ["approvalUrl"] = "string — REST inbox URL for this request",
        ["notificationChannel"] = "string — always 'inbox' (Studio / runtime dashboard)",
        ["ok"] = "boolean — true if request was created"
    };

    /// <summary>
    /// The live check executor returns the store's status object unchanged, so the fields it
    /// actually emits come from GetApprovalStatusAsync rather than from this map.
    /// </summary>
    private static readonly Dictionary<string, object?> CheckOutputs = new()
    {
        ["approvalId"] = "string — approval request identifier",
        ["status"] = "string — 'pending', 'approved', or 'rejected'",
        ["approver"] = "string — who approved/rejected",
        ["decidedAt"] = "string — ISO 8601 time of decision (if decided)",
        ["comments"] = "string — approver comments (if any)",
        ["ok"] = "boolean — true if status was retrieved"
    };

    /// <summary>
    /// Describes the escalate capability's result: the new approver alongside the one it replaced.
    /// </summary>
    private static readonly Dictionary<string, object?> EscalateOutputs = new()
    {
        ["approvalId"] = "string — approval request identifier",
        ["newApprover"] = "string — escalated to this approver",
        ["previousApprover"] = "string — original approver",
        ["escalatedAt"] = "string — ISO 8601 escalation time",
        ["ok"] = "boolean — true if escalation succeeded"
    };

    /// <summary>
    /// Unlike the check schema, this one keeps the designated approver apart from decidedBy, the
    /// identity that recorded the decision for the audit trail.
    /// </summary>
    private static readonly Dictionary<string, object?> DecideOutputs = new()
    {
        ["approvalId"] = "string — approval request identifier",
        ["status"] = "string — 'approved' or 'rejected'",
        ["approver"] = "string — designated approver",
        ["decidedBy"] = "string — who recorded the decision",
        ["decidedAt"] = "string — ISO 8601 time of decision",
        ["comments"] = "string — approver comments (if any)",
        ["ok"] = "boolean — true if decision was recorded"
    };

    /// <summary>
    /// Schema for the list capability: an array of approval summaries plus the number of items in
    /// it.
    /// </summary>
    private static readonly Dictionary<string, object?> ListOutputs = new()
    {
        ["approvals"] = "array — list of approval summaries",
        ["count"] = "number — number of items returned",
        ["ok"] = "boolean — true if list was retrieved"
    };
}

/// <summary>
/// Creates a pending approval request, stores it and notifies the approver, then returns the new
/// id, which later check or decide steps take as their approvalId.
/// </summary>
public sealed class RequestApprovalExecutor : CapabilityExecutor
{
    public override string ConnectorId => "approval";
    public override string CapabilityId => "requestApproval";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        // Missing settings fall back to defaults that match the definition: empty text for title,
        // description and approver, "normal", "general" and an empty JSON object.
        var s = node.Settings;
        var title = s.GetValueOrDefault("title")?.ToString() ?? "";
        var description = s.GetValueOrDefault("description")?.ToString() ?? "";
        var approver = s.GetValueOrDefault("approver")?.ToString() ?? "";
        var priority = s.GetValueOrDefault("priority")?.ToString() ?? "normal";
        // Parses the hours as a double, so "1.5" gives ninety minutes; a missing or non-numeric
        // value falls back to 72.
        var expiresInHours = double.TryParse(s.GetValueOrDefault("expiresInHours")?.ToString(), out var eh) ? eh : 72;
        var category = s.GetValueOrDefault("category")?.ToString() ?? "general";
        var contextData = s.GetValueOrDefault("contextData")?.ToString() ?? "{}";
        // Built before the dry-run branch because both paths use it for the approval URL and the
        // reported channel.
        var notifyConfig = ApprovalNotificationConfig.FromDevice(device);

        // Resolve upstream input
        var rawInput = ResolveInput(node, ctx);
        // Only a JSON object is used; input of any other type or JSON kind leaves the settings as
        // they are.
        if (rawInput is System.Text.Json.JsonElement jel)
        {
            if (jel.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                // Settings take precedence: the upstream title and approver apply only when the
                // matching setting is empty.
                if (string.IsNullOrEmpty(title) && jel.TryGetProperty("title", out var tProp))
                    title = tProp.GetString() ?? title;
                if (string.IsNullOrEmpty(approver) && jel.TryGetProperty("approver", out var aProp))
                    approver = aProp.GetString() ?? approver;
                // When contextData was not set, or was literally "{}", the whole upstream object
                // becomes the attached data.
                if (contextData == "{}") contextData = jel.GetRawText();
            }
        }

        // ── Dry-run ──
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            // Dry-run runs before validation, so a missing title or approver still yields a
            // successful placeholder; nothing is stored and no notification goes out.
            var approvalId = "appr-dry-run-001";
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                approvalId,
                title,
                status = "pending",
                approver,
                createdAt = DateTime.UtcNow.ToString("o"),
                expiresAt = expiresInHours > 0 ? DateTime.UtcNow.AddHours(expiresInHours).ToString("o") : "",
                approvalUrl = notifyConfig.BuildApprovalUrl(approvalId),
                notificationChannel = notifyConfig.Channel,
                ok = true,
                isDryRunPlaceholder = true
            });
        }

        // ── Live execution — record approval in the durable inbox store ──
        if (string.IsNullOrWhiteSpace(title))
        {
            // Validation applies only in live mode, and a whitespace-only value counts as missing.
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Approval title is required.");
        }

        if (string.IsNullOrWhiteSpace(approver))
        {
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Approver is required. Specify who should approve this request.");
        }

        try
        {
            // Ids take the form "appr-" followed by 16 lowercase hex characters.
            var approvalId = $"appr-{GenerateShortId()}";
            var createdAt = DateTime.UtcNow.ToString("o");
            // Example: 72 hours sets expiry three days after creation, while 0 or a negative value
            // leaves expiresAt empty, meaning no expiry. createdAt and expiresAt each read the
            // clock separately, so they can differ by slightly more than the requested span.
            var expiresAt = expiresInHours > 0 ? DateTime.UtcNow.AddHours(expiresInHours).ToString("o") : "";

            // The record is stored before the notification is sent. If sending throws, the request
            // still sits in the inbox while this step reports failure through the catch blocks
            // below.
            await ApprovalStore.Instance.CreateApprovalAsync(
                approvalId, title, description, approver, priority, category,
                contextData, createdAt, expiresAt);

            var approvalUrl = notifyConfig.BuildApprovalUrl(approvalId);
            await ApprovalNotificationHelper.SendAsync(
                notifyConfig,
                new ApprovalNotificationHelper.NotificationContext(
                    approvalId, title, description, approver, priority, category, approvalUrl),
                ct);

            // The keys here match RequestOutputs, so downstream steps can read approvalId and
            // approvalUrl by those names.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                approvalId,
                title,
                status = "pending",
                approver,
                createdAt,
                expiresAt,
                approvalUrl,
                notificationChannel = notifyConfig.Channel,
                ok = true
            });
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException's message reaches the step result unchanged; this
            // clause must stay ahead of the general one to catch it.
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, ex.Message);
        }
        catch (Exception ex)
        {
            // Any other exception gets a fixed user-facing message, with the exception itself and
            // a Warning level handed to FailUser.
            return FailUser(node,
                "Unable to create the approval request. Check approver settings and request details.",
                ex,
                level: Microsoft.Extensions.Logging.LogLevel.Warning);
        }
    }

    private static string GenerateShortId()
    {
        // The cryptographic generator supplies 8 bytes, which hex encoding turns into 16
        // characters.
        var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(8);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}

/// <summary>
/// Reports the current state of one approval request, looked up by id in the same store the request
/// executor writes to.
/// </summary>
public sealed class CheckApprovalExecutor : CapabilityExecutor
{
    public override string ConnectorId => "approval";
    public override string CapabilityId => "checkApproval";

    public override async Task<StepOutcome> ExecuteAsync(
        NodeInstance node, DeviceInstance device,
        Dalsavik.Core.Engine.ExecutionContext ctx, CancellationToken ct)
    {
        var s = node.Settings;
        // The setting comes first; if it is empty, an approvalId property on an upstream JSON
        // object supplies the id, so this step can follow Request Approval directly.
        var approvalId = s.GetValueOrDefault("approvalId")?.ToString() ?? "";
        var rawInput = ResolveInput(node, ctx);

        if (rawInput is System.Text.Json.JsonElement jel)
        {
            if (jel.ValueKind == System.Text.Json.JsonValueKind.Object &&
                string.IsNullOrEmpty(approvalId) &&
                jel.TryGetProperty("approvalId", out var aidProp))
                approvalId = aidProp.GetString() ?? approvalId;
        }

        // ── Dry-run ──
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
        {
            // Dry-run always reports "approved" with a fixed sample approver and comment, and
            // needs no id. A polling loop built on this step therefore ends on its first pass.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
            {
                approvalId,
                status = "approved",
                approver = "manager@company.com",
                decidedAt = DateTime.UtcNow.ToString("o"),
                comments = "Looks good, approved.",
                ok = true,
                isDryRunPlaceholder = true
            });
        }

        // ── Live execution — check status in the durable inbox store ──
        if (string.IsNullOrWhiteSpace(approvalId))
        {
            // Checked only after the dry-run branch, so a blank id fails only in live mode.
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                "Approval ID is required. Use the ID from a previous Request Approval step.");
        }

        try
        {
            var status = await ApprovalStore.Instance.GetApprovalStatusAsync(approvalId);
            // A null result means the store has no such id; it is reported as a failure, not as
            // pending.
            if (status == null)
            {
                return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label,
                    $"Approval request not found: {approvalId}");
            }

            // The store's result becomes the step output as-is, so its shape comes from
            // GetApprovalStatusAsync.
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, status);
        }
        catch (Exception ex)
        {
            // Unlike the request executor, every exception here, including
            // InvalidOperationException, gets the same generic message.
            return FailUser(node,
                "Unable to check the approval status. Verify the approval ID and try again.",
                ex,
                level: Microsoft.Extensions.Logging.LogLevel.Warning);
        }
    }
}
