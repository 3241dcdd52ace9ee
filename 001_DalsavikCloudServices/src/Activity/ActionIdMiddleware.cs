/*
 * Tags each request that carries a non-blank X-Action-Id header with that id and passes all other
 * requests straight on. It registers the id in the shared ActivityLogStore and puts it in
 * HttpContext.Items under ItemsKey, which is where the activity logger looks for it.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Dalsavik.Cloud.Services.Activity;

public sealed class ActionIdMiddleware
{
    public const string HeaderName = "X-Action-Id";
    public const string ItemsKey   = "ActionId";

    private readonly RequestDelegate _next;
    private readonly ActivityLogStore _logStore;

    public ActionIdMiddleware(RequestDelegate next, ActivityLogStore logStore)
    {
        _next     = next;
        _logStore = logStore;
    }

    public Task InvokeAsync(HttpContext context, ILogger<ActionIdMiddleware> logger)
    {
        if (!context.Request.Headers.TryGetValue(HeaderName, out var headerValue) ||
            string.IsNullOrWhiteSpace(headerValue))
        {
            return _next(context);
        }

        var actionId = headerValue.ToString();

        // The context must exist before logging starts, because the activity logger drops messages
        // whose id TryGet cannot find.
        _logStore.GetOrCreate(actionId);
        context.Items[ItemsKey] = actionId;

        using (logger.BeginScope(new Dictionary<string, object> { [ItemsKey] = actionId }))
        {
            return _next(context);
        }
    }
}
