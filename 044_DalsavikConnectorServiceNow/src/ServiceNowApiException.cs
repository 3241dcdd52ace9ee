/*
 * Exceptions for failed ServiceNow API calls. The base type keeps the HTTP status code and an
 * optional raw response body beside the message. Each sealed subclass marks one kind of failure,
 * so callers can catch one category or the base type.
 */
namespace Dalsavik.Connector.ServiceNow;

public class ServiceNowApiException(
    int statusCode,
    string message,
    string? responseBody = null,
    Exception? inner = null) : Exception(message, inner)
{
    public int StatusCode { get; } = statusCode;
    public string? ResponseBody { get; } = responseBody;
}

/// <summary>
/// Subclasses pass no inner exception, so InnerException stays null for them.
/// </summary>
public sealed class ServiceNowUnauthorizedException(int statusCode, string message, string? responseBody = null)
    : ServiceNowApiException(statusCode, message, responseBody);

public sealed class ServiceNowForbiddenException(int statusCode, string message, string? responseBody = null)
    : ServiceNowApiException(statusCode, message, responseBody);

public sealed class ServiceNowNotFoundException(int statusCode, string message, string? responseBody = null)
    : ServiceNowApiException(statusCode, message, responseBody);

public sealed class ServiceNowRateLimitException(int statusCode, string message, string? responseBody = null)
    : ServiceNowApiException(statusCode, message, responseBody);

public sealed class ServiceNowServerException(int statusCode, string message, string? responseBody = null)
    : ServiceNowApiException(statusCode, message, responseBody);
