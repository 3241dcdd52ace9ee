using Microsoft.AspNetCore.Mvc;
using Dalsavik.Api.Configuration;
using Dalsavik.Connector.Business.Approval;
using Dalsavik.Core.Engine;

namespace Dalsavik.Api.Controllers;

/// <summary>
/// Business-approval inbox — list / view / decide pending human approvals.
/// <para>
/// <b>Authentication note:</b> these endpoints sit behind the global <c>UserTokenMiddleware</c>
/// (the page itself requires a logged-in session), but the <i>identity</i> used to look up the
/// approver's business approval groups follows the same resolution as
/// <see cref="StudioAccessController.WhoAmI"/> — an explicit <c>?user=</c> / <c>X-Dalsavik-User</c>
/// / body <c>DecidedBy</c>, else the session owner.
/// </para>
/// </summary>
[ApiController]
[Route("api/business-approvals")]
public sealed class BusinessApprovalsController : ControllerBase
{
    private readonly IUserSessionService _sessions;
    private readonly IUserRegistry _users;

    public BusinessApprovalsController(IUserSessionService sessions, IUserRegistry users)
    {
        _sessions = sessions;
        _users = users;
    }

    /// <summary>
    /// List pending business approvals for the <c>approver</c> group (defaults to
    /// <c>BusinessApprover</c>). Optional <c>status</c> filter (pending/approved/rejected/expired)
    /// and <c>maxResults</c> cap.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> List(
        [FromQuery] string? approver = null,
        [FromQuery] string? status = "pending",
        [FromQuery] int maxResults = 50)
    {
        // When the helper returns a failure result it goes back as is, and the null-forgiving uses
        // of whoIsCaller below assume a null failure means a caller was resolved.
        var (whoIsCaller, failure) = await WhoAmIHelper.ResolveAsync(HttpContext, _sessions, _users);
        if (failure != null) return failure;

        // A blank or whitespace approver falls back to the default role; a given name is trimmed,
        // so " Finance " is checked and queried as "Finance".
        var role = string.IsNullOrWhiteSpace(approver) ? ApprovalAudience.BusinessApprovalRole : approver.Trim();

        // Only Administrators or members of the approver group may list/decide approvals.
        if (!whoIsCaller!.BelongsToGroup(CouchbaseRoles.Administrators) &&
            !whoIsCaller!.BelongsToGroup(role))
        {
            return Forbid();
        }

        // maxResults is held to 1..200, so 0 or a negative value becomes 1 and 500 becomes 200.
        var page = await ApprovalWorkflow.GetPendingAsync(role, status, Math.Clamp(maxResults, 1, 200));
        // count is the size of the returned page, so it never exceeds the clamped maxResults.
        return Ok(new { approver = role, count = page.Count, items = page });
    }

    /// <summary>Returns one approval record by id.</summary>
    [HttpGet("{approvalId}")]
    public async Task<IActionResult> Get(string approvalId)
    {
        var (whoIsCaller, failure) = await WhoAmIHelper.ResolveAsync(HttpContext, _sessions, _users);
        if (failure != null) return failure;

        // Administrators can view any approval; otherwise the caller must belong to the approver group.
        var card = ApprovalNotifier.GetCardRecord(approvalId);
        if (card != null && !whoIsCaller!.BelongsToGroup(CouchbaseRoles.Administrators) &&
            !whoIsCaller!.BelongsToGroup(card.ApprovalRole))
        {
            return Forbid();
        }

        var record = await ApprovalWorkflow.GetAsync(approvalId);
        if (record == null) return NotFound();

        return Ok(record);
    }

    /// <summary>Decide an open approval (approve/reject; override may also approve).</summary>
    [HttpPost("{approvalId}/decide")]
    public async Task<IActionResult> Decide(string approvalId, [FromBody] DecideApprovalRequest body)
    {
        var (whoIsCaller, failure) = await WhoAmIHelper.ResolveAsync(HttpContext, _sessions, _users);
        if (failure != null) return failure;

        // DecidedBy is optional, but when present it must equal the resolved user name after
        // trimming, ignoring case. Only the resolved name is ever passed on as the decider.
        if (!String.IsNullOrWhiteSpace(body.DecidedBy) &&
            !whoIsCaller!.UserName.Equals(body.DecidedBy.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return BadRequest(new { reason = "spoof", error = $"Decision attributes identity '{body.DecidedBy}' doesn't match the authenticated user '{whoIsCaller!.UserName}'." });
        }

        // Administrators can decide any approval; otherwise the caller must belong to the approver group.
        var card = ApprovalNotifier.GetCardRecord(approvalId);
        // The identity match runs first, so a mismatched DecidedBy gets 400 "spoof" even from a
        // caller outside the approver group.
        if (card != null && !whoIsCaller!.BelongsToGroup(CouchbaseRoles.Administrators) &&
            !whoIsCaller!.BelongsToGroup(card.ApprovalRole))
        {
            return Forbid();
        }

        // Only a blank decision is caught here; any other unknown value comes back from
        // DecideAsync as InvalidDecision and becomes 400 below.
        if (String.IsNullOrWhiteSpace(body.Decision))
        {
            return BadRequest(new { reason = "missing-decision", error = "Body must include a 'decision' (approve, reject, or override)." });
        }

        var outcome = await ApprovalNotifier.DecideAsync(
            approvalId,
            body.Decision,
            whoIsCaller!.UserName,
            body.Comments);

        if (outcome.Status == ApprovalDecisionResult.NotFound)
        {
            return NotFound(new
            {
                approvalId = outcome.ApprovalId,
                reason = "not-found",
                error = $"No open approval with id '{approvalId}'."
            });
        }

        if (outcome.Status == ApprovalDecisionResult.InvalidDecision)
        {
            return BadRequest(new
            {
                approvalId = outcome.ApprovalId,
                reason = "invalid-decision",
                error = $"Unknown decision '{body.Decision}'. Use approve, reject, or override."
            });
        }

        // status is the enum name in lower case, so AlreadyDecided is sent as "alreadydecided".
        return Ok(new
        {
            approvalId = outcome.ApprovalId,
            status = outcome.Status.ToString().ToLowerInvariant(),
            decision = outcome.Decision,
            message = ApprovalDecisionResultMessage(outcome.Status)
        });
    }

    /// <summary>
    /// NotFound and InvalidDecision return earlier in Decide, so their texts are not sent from
    /// there.
    /// </summary>
    private static string ApprovalDecisionResultMessage(ApprovalDecisionResult status) => status switch
    {
        ApprovalDecisionResult.Applied => "Decision recorded.",
        ApprovalDecisionResult.AlreadyDecided => "Approval was already decided.",
        ApprovalDecisionResult.Approved => "Approved — execution can continue.",
        ApprovalDecisionResult.Rejected => "Rejected — execution will be marked rejected.",
        ApprovalDecisionResult.TimedOut => "Window closed — approval marked expired.",
        ApprovalDecisionResult.NotFound => "No such approval.",
        ApprovalDecisionResult.InvalidDecision => "Invalid decision value.",
        _ => "Decision processed."
    };

    public sealed class DecideApprovalRequest
    {
        /// <summary>
        /// An omitted decision arrives as "" and is caught by the blank check.
        /// </summary>
        public string Decision { get; set; } = "";
        public string? Comments { get; set; }
        /// <summary>Optional display identity; must match the authenticated user (no impersonation).</summary>
        public string? DecidedBy { get; set; }
    }
}
