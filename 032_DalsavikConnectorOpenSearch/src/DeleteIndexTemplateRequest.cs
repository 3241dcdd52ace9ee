namespace Dalsavik.Connector.OpenSearch;

/// <summary>
/// Represents a request to delete an index template.
/// All properties are strongly typed and immutable for compile-time type safety.
/// </summary>
public sealed record DeleteIndexTemplateRequest
{
    /// <summary>
    /// Gets the name of the index template to delete.
    /// </summary>
    /// <remarks>
    /// The template name should match the name used when creating the template.
    /// </remarks>
    public required string Name { get; init; }
}
