using Microsoft.AspNetCore.Mvc;
using Dalsavik.Connector.Business.Approval;
using Dalsavik.Connectors.Business.Approval;
using Dalsavik.Core.Engine;

namespace Dalsavik.Api.Controllers;

/// <summary>
/// Business-approval inbox — list / view / decide pending human approvals, on the 028
/// <see cref="ApprovalStore"/> (same routes as the Runtime's controller). The caller is the
/// signed-in session user; Admins may decide any approval, others only those that name them
/// (<see cref="ApprovalApproverRules"/>).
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
    /// List business approvals, optionally for one <c>approver</c>. Optional <c>status</c> filter
    /// (pending/approved/rejected/expired) and <c>maxResults</c> cap.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> List(
        [FromQuery] string? approver = null,
        [FromQuery] string? status = "pending",
        [FromQuery] int maxResults = 50)
    {
        var (caller, failure) = await AuthorizationHelper.RequireAsync(Request, _sessions, _users);
        if (failure != null) return failure;

        try
        {
            // maxResults is held to 1..200, so 0 or a negative value becomes 1 and 500 becomes 200.
            var records = await ApprovalStore.Instance.ListAsync(approver, status, Math.Clamp(maxResults, 1, 200));
            return Ok(records.Select(BusinessApprovalMapper.ToDto));
        }
        catch (ArgumentException ex)
        {
            return BadRequest(new { error = ex.Message });
        }
    }

    /// <summary>Returns one approval record by id.</summary>
    [HttpGet("{approvalId}")]
    public async Task<IActionResult> Get(string approvalId)
    {
        var (caller, failure) = await AuthorizationHelper.RequireAsync(Request, _sessions, _users);
        if (failure != null) return failure;

        if (!ApprovalSecurity.IsValidApprovalId(approvalId))
            return BadRequest(new { error = "Invalid approval ID format." });

        var record = await ApprovalStore.Instance.GetAsync(approvalId);
        if (record == null) return NotFound(new { error = "Approval request not found." });

        return Ok(BusinessApprovalMapper.ToDto(record));
    }

    /// <summary>Decide an open approval (approved/rejected).</summary>
    [HttpPost("{approvalId}/decide")]
    public async Task<IActionResult> Decide(string approvalId, [FromBody] DecideApprovalRequest body)
    {
        var (caller, failure) = await AuthorizationHelper.RequireAsync(Request, _sessions, _users);
        if (failure != null) return failure;

        // DecidedBy is optional, but when present it must equal the signed-in user (no impersonation).
        if (!String.IsNullOrWhiteSpace(body.DecidedBy) &&
            !body.DecidedBy.Trim().Equals(caller!.UserId, StringComparison.OrdinalIgnoreCase) &&
            !body.DecidedBy.Trim().Equals(caller.DisplayName, StringComparison.OrdinalIgnoreCase))
        {
            return BadRequest(new { reason = "spoof", error = $"Decision attributes identity '{body.DecidedBy}' doesn't match the authenticated user '{caller.DisplayName}'." });
        }

        if (String.IsNullOrWhiteSpace(body.Decision))
            return BadRequest(new { reason = "missing-decision", error = "Body must include a 'decision' (approved or rejected)." });

        if (!ApprovalSecurity.IsValidApprovalId(approvalId))
            return BadRequest(new { error = "Invalid approval ID format." });

        var user = await _users.GetUserAsync(caller!.UserId);
        try
        {
            var result = await ApprovalStore.Instance.DecideAsync(
                approvalId,
                body.Decision,
                caller.DisplayName,
                body.Comments,
                new ApproverDecisionContext(caller.UserId, user?.Email, caller.DisplayName, caller.Role));

            if (result is null)
                return NotFound(new { approvalId, reason = "not-found", error = $"No approval with id '{approvalId}'." });

            if (!result.Ok)
                return Conflict(new { error = result.ErrorMessage, approval = BusinessApprovalMapper.ToDto(result.Record!) });

            return Ok(BusinessApprovalMapper.ToDto(result.Record!));
        }
        catch (ArgumentException ex)
        {
            return BadRequest(new { reason = "invalid-decision", error = ex.Message });
        }
    }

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
