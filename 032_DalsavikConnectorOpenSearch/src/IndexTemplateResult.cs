namespace Dalsavik.Connector.OpenSearch;


/// <summary>
/// Result of creating an index template.
/// </summary>
public sealed record IndexTemplateResult
{
    /// <summary>
    /// Gets the index template name.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Gets a value indicating whether the operation was acknowledged.
    /// </summary>
    public bool Acknowledged { get; init; }
}
