/*
 * Serves HTTP endpoints that list, read and decide business approval requests held in the shared
 * ApprovalStore instance, and maps each returned record through BusinessApprovalMapper. Every
 * action first runs IsAuthorized. When ingress auth is enabled it decides; otherwise only loopback
 * callers are admitted. An ArgumentException from the store becomes a 400 response, a missing
 * record a 404, and a refused decision a 409 that carries the current record.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Dalsavik.Connector.Business.Approval;
using Dalsavik.Connectors.Business.Approval;
using Dalsavik.Runtime.Events;

namespace Dalsavik.Runtime.BusinessApprovals;

[ApiController]
[Route("api/business-approvals")]
public sealed class BusinessApprovalsController : ControllerBase
{
    private readonly EventIngressAuth _auth;

    public BusinessApprovalsController(EventIngressAuth auth) => _auth = auth;

    [HttpGet]
    public async Task<IActionResult> List(
        [FromQuery] string? approver = null,
        [FromQuery] string? status = "pending",
        [FromQuery] int maxResults = 50)
    {
        if (!IsAuthorized())
            return Unauthorized(new { error = "Unauthorized." });

        try
        {
            var records = await ApprovalStore.Instance.ListAsync(approver, status, maxResults);
            return Ok(records.Select(BusinessApprovalMapper.ToDto));
        }
        catch (ArgumentException ex)
        {
            return BadRequest(new { error = ex.Message });
        }
    }

    [HttpGet("{approvalId}")]
    public async Task<IActionResult> Get(string approvalId)
    {
        if (!IsAuthorized())
            return Unauthorized(new { error = "Unauthorized." });

        if (!ApprovalSecurity.IsValidApprovalId(approvalId))
            return BadRequest(new { error = "Invalid approval ID format." });

        var record = await ApprovalStore.Instance.GetAsync(approvalId);
        if (record is null)
            return NotFound(new { error = "Approval request not found." });

        return Ok(BusinessApprovalMapper.ToDto(record));
    }

    [HttpPost("{approvalId}/decide")]
    public async Task<IActionResult> Decide(string approvalId, [FromBody] DecideApprovalRequest? body)
    {
        if (!IsAuthorized())
            return Unauthorized(new { error = "Unauthorized." });

        // The body is checked before the route ID, so a request with both a missing decision and a
        // malformed ID reports the missing decision.
        if (body is null || string.IsNullOrWhiteSpace(body.Decision))
            return BadRequest(new { error = "Decision is required ('approved' or 'rejected')." });

        if (!ApprovalSecurity.IsValidApprovalId(approvalId))
            return BadRequest(new { error = "Invalid approval ID format." });

        if (string.IsNullOrWhiteSpace(body.DecidedBy))
            return BadRequest(new { error = "decidedBy is required and must match the designated approver." });

        // Only the trimmed name reaches the store, so surrounding whitespace in the request plays
        // no part in the decision.
        var decidedBy = body.DecidedBy.Trim();

        try
        {
            var result = await ApprovalStore.Instance.DecideAsync(
                approvalId,
                body.Decision,
                decidedBy,
                body.Comments,
                new ApproverDecisionContext(null, null, null, null, true, true));

            if (result is null)
                return NotFound(new { error = "Approval request not found." });

            // A decision the store refuses still returns the record, so the caller sees its
            // current state next to the store's message.
            if (!result.Ok)
                return Conflict(new
                {
                    error = result.ErrorMessage,
                    approval = BusinessApprovalMapper.ToDto(result.Record!)
                });

            return Ok(BusinessApprovalMapper.ToDto(result.Record!));
        }
        catch (ArgumentException ex)
        {
            return BadRequest(new { error = ex.Message });
        }
    }

    private bool IsAuthorized()
    {
        if (_auth.IsEnabled)
            return _auth.IsAuthorized(HttpContext);

        // Auth disabled: loopback only.
        var remote = HttpContext.Connection.RemoteIpAddress;
        return IsLoopback(remote);
    }

    private static bool IsLoopback(IPAddress? address)
    {
        // A connection with no known remote address is refused rather than treated as local.
        if (address is null)
            return false;
        if (IPAddress.IsLoopback(address))
            return true;
        return address.IsIPv4MappedToIPv6 && IPAddress.IsLoopback(address.MapToIPv4());
    }

    public sealed class DecideApprovalRequest
    {
        public string Decision { get; set; } = "";
        public string? DecidedBy { get; set; }
        public string? Comments { get; set; }
    }
}
