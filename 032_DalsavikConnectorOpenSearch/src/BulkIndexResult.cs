namespace Dalsavik.Connector.OpenSearch;

using System.Collections.Generic;

/// <summary>
/// Result of a bulk indexing operation.
/// </summary>
public sealed record BulkIndexResult
{
    /// <summary>
    /// Gets the number of items that succeeded.
    /// </summary>
    public int Successful { get; init; }

    /// <summary>
    /// Gets the number of items that failed.
    /// </summary>
    public int Failed { get; init; }

    /// <summary>
    /// Gets the error messages for failed items.
    /// </summary>
    public IReadOnlyList<string> Errors { get; init; } = [];
}
