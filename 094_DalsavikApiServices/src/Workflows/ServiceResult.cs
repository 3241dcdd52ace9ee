namespace Dalsavik.Api.Services.Workflows;

/// <summary>
/// Status code plus body returned by the Api's workflow services; the controllers map it to an
/// MVC result (same shape as the cloud's CloudServiceResult).
/// </summary>
public sealed class ServiceResult
{
    public int StatusCode { get; init; } = 200;
    public object? Body   { get; init; }

    public static ServiceResult Ok(object? body)                => new() { StatusCode = 200, Body = body };
    public static ServiceResult BadRequest(object? body)        => new() { StatusCode = 400, Body = body };
    public static ServiceResult NotFound(object? body = null)   => new() { StatusCode = 404, Body = body };
    public static ServiceResult Conflict(object? body)          => new() { StatusCode = 409, Body = body };
    public static ServiceResult Error(int status, object? body) => new() { StatusCode = status, Body = body };
}
