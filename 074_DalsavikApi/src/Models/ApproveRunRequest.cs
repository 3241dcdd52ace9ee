/*
 * Request body naming the approving operator, with an optional free-text comment.
 */
namespace Dalsavik.Api.Models;

public sealed class ApproveRunRequest
{
    public string OperatorId { get; set; } = string.Empty;
    public string? Comment { get; set; }
}
