namespace Dalsavik.Cloud.Services.Workflows;

/// <summary>
/// Result of a service method: an HTTP status code and a response body.
/// </summary>
public sealed class CloudServiceResult
{
    /// <summary>
    /// When a result is built with an object initializer that leaves StatusCode unset, it defaults
    /// to 200.
    /// </summary>
    public int StatusCode { get; init; } = 200;
    public object? Body   { get; init; }

    public static CloudServiceResult Ok(object? body)         => new() { StatusCode = 200, Body = body };
    public static CloudServiceResult BadRequest(object? body) => new() { StatusCode = 400, Body = body };
    /// <summary>
    /// The body is optional here so callers can return 404 with no response content.
    /// </summary>
    public static CloudServiceResult NotFound(object? body = null) => new() { StatusCode = 404, Body = body };
    public static CloudServiceResult Conflict(object? body)   => new() { StatusCode = 409, Body = body };
}
