namespace Dalsavik.Connector.OpenSearch;

using System;

/// <summary>
/// Result of deleting an index.
/// </summary>
public sealed record DeleteIndexResult
{
    /// <summary>
    /// Gets the deleted index name.
    /// </summary>
    public required string Index { get; init; }

    /// <summary>
    /// Gets a value indicating whether the delete index operation was acknowledged.
    /// </summary>
    public bool Acknowledged { get; init; }
}
