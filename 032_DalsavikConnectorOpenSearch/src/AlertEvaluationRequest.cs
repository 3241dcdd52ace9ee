using System.Text.Json;

namespace Dalsavik.Connector.OpenSearch;

/// <summary>
/// Represents a request to evaluate alert conditions against documents in a specified OpenSearch index.
/// All properties are strongly typed and immutable for compile-time type safety.
/// </summary>
public sealed record AlertEvaluationRequest
{
    /// <summary>
    /// Gets the name of the index to evaluate for alert conditions.
    /// </summary>
    /// <remarks>
    /// Must be a valid index name. The index should contain documents that match
    /// the query criteria defined in the Query property.
    /// </remarks>
    public required string Index { get; init; }

    /// <summary>
    /// Gets the OpenSearch query that defines the alert condition.
    /// </summary>
    /// <remarks>
    /// Should match the same query used for document searches to ensure
    /// consistent evaluation criteria. Pass null to count all documents in the index.
    /// </remarks>
    public JsonElement? Query { get; init; }

    /// <summary>
    /// Gets the count threshold for triggering alerts.
    /// </summary>
    /// <remarks>
    /// Alert is triggered when the number of matching documents is greater than this value.
    /// Defaults to 0.
    /// </remarks>
    public int CountGreaterThan { get; init; } = 0;
}
