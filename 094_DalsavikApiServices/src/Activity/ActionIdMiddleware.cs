using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Dalsavik.Api.Services.Activity;

/// <summary>
/// Reads <c>X-Action-Id</c> from incoming HTTP requests and stamps it on HttpContext items
/// and the logging scope so the correlation ID flows into downstream handling.
/// </summary>
public sealed class ActionIdMiddleware
{
    public const string HeaderName = "X-Action-Id";
    public const string ItemsKey = "ActionId";

    private readonly RequestDelegate _next;
    private readonly ActivityLogStore _logStore;

    public ActionIdMiddleware(RequestDelegate next, ActivityLogStore logStore)
    {
        _next = next;
        _logStore = logStore;
    }

    public Task InvokeAsync(HttpContext context, ILogger<ActionIdMiddleware> logger)
    {
        // Requests without the header pass through without an action id; none is generated.
        if (context.Request.Headers.TryGetValue(HeaderName, out var headerVal)
            && !string.IsNullOrWhiteSpace(headerVal))
        {
            var actionId = headerVal.ToString();

            // Ensure a stub entry is created so the UI can subscribe immediately
            _logStore.GetOrCreate(actionId);

            context.Items[ItemsKey] = actionId;

            // The scope is disposed when _next returns its Task, not when it completes, so
            // asynchronous continuations may log outside this scope.
            using (logger.BeginScope(new Dictionary<string, object> { [ItemsKey] = actionId }))
                return _next(context);
        }

        return _next(context);
    }
}
