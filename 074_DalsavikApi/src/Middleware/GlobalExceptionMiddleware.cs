/*
 * Runs the rest of the pipeline inside a try/catch and turns any escaping exception into a JSON
 * error body. The status code depends on the exception type: workflow execution failures give 422,
 * validation failures give 400, and node failures and everything else give 500. Each case is
 * logged before the body is written.
 */
using System.Net;
using System.Text.Json;
using Dalsavik.Core.Exceptions;

namespace Dalsavik.Api.Middleware;

public sealed class GlobalExceptionMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<GlobalExceptionMiddleware> _logger;

    public GlobalExceptionMiddleware(RequestDelegate next, ILogger<GlobalExceptionMiddleware> logger)
    {
        _next   = next;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        try
        {
            await _next(context);
        }
        catch (WorkflowExecutionException ex)
        {
            _logger.LogWarning(ex, "Workflow execution failed [WorkflowId={Id}, Mode={Mode}]", ex.WorkflowId, ex.ExecutionMode);
            await WriteError(context, HttpStatusCode.UnprocessableEntity, ex.Message, ex.NodeType);
        }
        catch (WorkflowValidationException ex)
        {
            _logger.LogWarning(ex, "Workflow validation failed: {Errors}", string.Join("; ", ex.ValidationErrors));
            await WriteError(context, HttpStatusCode.BadRequest, ex.Message);
        }
        catch (NodeExecutionException ex)
        {
            _logger.LogError(ex, "Node execution error [NodeType={Type}, NodeId={Id}]", ex.NodeType, ex.NodeId);
            await WriteError(context, HttpStatusCode.InternalServerError, ex.Message, ex.NodeType);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unhandled exception on {Method} {Path}", context.Request.Method, context.Request.Path);
            // The client receives a fixed message here instead of ex.Message, so internal detail
            // stays in the log only.
            await WriteError(context, HttpStatusCode.InternalServerError, "An unexpected error occurred.");
        }
    }

    /// <summary>
    /// nodeType is null unless the caller passes it, so validation and unexpected errors serialize
    /// nodeType as null.
    /// </summary>
    private static async Task WriteError(HttpContext ctx, HttpStatusCode status, string message, string? nodeType = null)
    {
        ctx.Response.ContentType  = "application/json";
        ctx.Response.StatusCode   = (int)status;

        var body = new
        {
            success   = false,
            error     = message,
            nodeType  = nodeType,
            path      = ctx.Request.Path.Value,
            timestamp = DateTime.UtcNow
        };

        var json = JsonSerializer.Serialize(body, new JsonSerializerOptions { WriteIndented = false });
        await ctx.Response.WriteAsync(json);
    }
}
