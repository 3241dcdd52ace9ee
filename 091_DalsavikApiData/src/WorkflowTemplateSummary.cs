/*
 * Immutable summary of a workflow template, with its creation time kept as a string.
 */
namespace Dalsavik.Api.Data;

public sealed record WorkflowTemplateSummary(
    int Id,
    string Name,
    string Description,
    string Category,
    string CreatedAt,
    bool OnPremOnly,
    bool CloudReady);
