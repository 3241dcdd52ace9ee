/*
 * A result row whose properties can be set only at initialization: a catalog template's identity,
 * category, hosting flags and the relevance score assigned during ranking.
 */
namespace Dalsavik.MachineLearning.Chat.Templates;

public sealed class TemplateRecommendation
{
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    public bool OnPremOnly { get; init; }
    public bool CloudReady { get; init; }
    public double Score { get; init; }
}
