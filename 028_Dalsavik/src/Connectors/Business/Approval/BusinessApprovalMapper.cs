/*
 * Turns an ApprovalRecord into an anonymous object with camelCase names for API responses. It
 * copies each field unchanged and adds a link path built from the approval ID.
 */
using Dalsavik.Connector.Business.Approval;

namespace Dalsavik.Connectors.Business.Approval;

public static class BusinessApprovalMapper
{
    /// <summary>
    /// The link is built from the ID on each call rather than stored, and the ID is inserted
    /// without escaping.
    /// </summary>
    public static object ToDto(ApprovalRecord r) => new
    {
        approvalId = r.ApprovalId,
        title = r.Title,
        description = r.Description,
        approver = r.Approver,
        priority = r.Priority,
        category = r.Category,
        contextData = r.ContextData,
        status = r.Status,
        comments = r.Comments,
        createdAt = r.CreatedAt,
        expiresAt = r.ExpiresAt,
        decidedAt = r.DecidedAt,
        decidedBy = r.DecidedBy,
        link = $"/api/business-approvals/{r.ApprovalId}",
    };
}
