/*
 * Defines the connector's exception hierarchy: a base type wrapping a message or an inner
 * exception, and two sealed subtypes for API errors and missing documents.
 */
namespace Dalsavik.Connector.OpenSearch;

public class OpenSearchException : Exception
{
    public OpenSearchException(string message)
        : base(message)
    {
    }

    public OpenSearchException(string message, Exception inner)
        : base(message, inner)
    {
    }
}

/// <summary>
/// Both StatusCode and ErrorType stay null whenever the caller omits them.
/// </summary>
public sealed class OpenSearchApiException : OpenSearchException
{
    public OpenSearchApiException(string message, int? statusCode = null, string? errorType = null)
        : base(message)
    {
        StatusCode = statusCode;
        ErrorType = errorType;
    }

    public int? StatusCode { get; }
    public string? ErrorType { get; }
}

public sealed class OpenSearchDocumentNotFoundException : OpenSearchException
{
    /// <summary>
    /// For index "logs" and id "42" the message reads Document '42' was not found in index 'logs'.
    /// </summary>
    public OpenSearchDocumentNotFoundException(string index, string id)
        : base($"Document '{id}' was not found in index '{index}'.")
    {
    }
}
