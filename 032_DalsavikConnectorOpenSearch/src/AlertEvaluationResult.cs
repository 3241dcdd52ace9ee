namespace Dalsavik.Connector.OpenSearch;

/// <summary>
/// Result of evaluating an OpenSearch alert condition.
/// </summary>
public sealed record AlertEvaluationResult
{
    /// <summary>The document count returned by the alert query.</summary>
    public required long Count { get; init; }

    /// <summary>True when <see cref="Count"/> satisfies the configured threshold.</summary>
    public required bool ThresholdExceeded { get; init; }
}
