/*
 * Request body carrying an operator identifier and a confirmation text string.
 */
namespace Dalsavik.Api.Models;

public sealed class ArmRunRequest
{
    public string OperatorId { get; set; } = string.Empty;
    public string ConfirmationText { get; set; } = string.Empty;
}
