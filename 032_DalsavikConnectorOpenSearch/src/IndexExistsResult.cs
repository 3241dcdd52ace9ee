namespace Dalsavik.Connector.OpenSearch;


/// <summary>
/// Result of checking whether an index exists.
/// </summary>
public sealed record IndexExistsResult
{
    /// <summary>
    /// Gets a value indicating whether the index exists.
    /// </summary>
    public bool Exists { get; init; }
}
