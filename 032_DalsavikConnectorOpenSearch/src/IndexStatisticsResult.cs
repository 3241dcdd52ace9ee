namespace Dalsavik.Connector.OpenSearch;


/// <summary>
/// Result of requesting index statistics.
/// </summary>
public sealed record IndexStatisticsResult
{
    /// <summary>
    /// Gets the number of documents in the index.
    /// </summary>
    public long DocumentCount { get; init; }

    /// <summary>
    /// Gets the store size in megabytes.
    /// </summary>
    public double StorageMb { get; init; }
}
