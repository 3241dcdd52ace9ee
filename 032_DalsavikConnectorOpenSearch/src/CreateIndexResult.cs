namespace Dalsavik.Connector.OpenSearch;

using System;

/// <summary>
/// Result of creating an index.
/// </summary>
public sealed record CreateIndexResult
{
    /// <summary>
    /// Gets the created index name.
    /// </summary>
    public required string Index { get; init; }

    /// <summary>
    /// Gets a value indicating whether the create index operation was acknowledged.
    /// </summary>
    public bool Acknowledged { get; init; }
}
