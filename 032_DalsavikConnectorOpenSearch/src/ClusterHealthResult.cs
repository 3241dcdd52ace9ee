namespace Dalsavik.Connector.OpenSearch;


/// <summary>
/// Result of requesting cluster health.
/// </summary>
public sealed record ClusterHealthResult
{
    /// <summary>
    /// Gets the cluster name.
    /// </summary>
    public required string ClusterName { get; init; }

    /// <summary>
    /// Gets the cluster status.
    /// </summary>
    public required string Status { get; init; }

    /// <summary>
    /// Gets the number of nodes in the cluster.
    /// </summary>
    public int Nodes { get; init; }

    /// <summary>
    /// Gets the number of active shards.
    /// </summary>
    public int ActiveShards { get; init; }

    /// <summary>
    /// Gets the number of unassigned shards.
    /// </summary>
    public int UnassignedShards { get; init; }
}
