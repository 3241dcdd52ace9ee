/*
 * Accepts inbound webhook calls by token and hands their payload to IWebhookDispatcher. POST and
 * GET draw on one rate-limit budget keyed by the caller's IP, so mixing the two verbs does not
 * raise a caller's allowance. POST builds its payload from the body and the query string, while
 * GET uses the query string only. A dispatch that finds no listener on the token gives 404. Only
 * successful dispatches, and POSTs refused by the rate limiter, are written to the audit log.
 */
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Dalsavik.Api.Data.Audit;
using Dalsavik.Api.Services.RateLimiting;
using Dalsavik.Core.Triggers;

namespace Dalsavik.Api.Controllers;

[ApiController]
[Route("api/webhooks")]
public class WebhooksController : ControllerBase
{
    private readonly Dalsavik.Core.Triggers.IWebhookDispatcher  _dispatcher;
    private readonly Dalsavik.Api.Data.Audit.SqliteAuditLog     _auditLog;
    private readonly InProcessRateLimiter                             _rateLimiter;
    private readonly Dalsavik.Core.Engine.IUserSessionService   _sessions;
    private readonly ILogger<WebhooksController>              _logger;

    public WebhooksController(
        Dalsavik.Core.Triggers.IWebhookDispatcher  dispatcher,
        Dalsavik.Api.Data.Audit.SqliteAuditLog     auditLog,
        InProcessRateLimiter                                  rateLimiter,
        Dalsavik.Core.Engine.IUserSessionService   sessions,
        ILogger<WebhooksController>               logger)
    {
        _dispatcher  = dispatcher;
        _auditLog    = auditLog;
        _rateLimiter = rateLimiter;
        _sessions    = sessions;
        _logger      = logger;
    }

    /// <summary>
    /// Invoke a workflow by its webhook listener token.
    /// A JSON body is parsed as the payload; any other body is passed through as the raw string.
    /// </summary>
    [HttpPost("{token}")]
    public async Task<IActionResult> Post(string token)
    {
        // A missing remote address becomes unknown, so all such callers share the single limiter
        // key webhook:unknown.
        string ip = HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        _logger.LogInformation("[Webhook] POST token='{Token}' ip={Ip}", token, ip);

        if (!_rateLimiter.TryAcquire("webhook:" + ip,
                RateLimitPolicy.Webhook.Max, RateLimitPolicy.Webhook.Window))
        {
            // The refused POST is audited without user fields, as no session is resolved for
            // webhook calls.
            _auditLog.TryRecord(new AuditEvent
            {
                Action     = "WebhookPost",
                IpAddress  = ip,
                ResourceId = token,
                Outcome    = "RateLimited",
            });
            return StatusCode(429, new { error = "Too many webhook requests." });
        }

        object? payload = null;
        // A null ContentLength, as with a chunked body, also passes this test, so the body is read
        // whenever its length is unknown or positive.
        if (Request.ContentLength != 0)
        {
            using var reader = new StreamReader(Request.Body);
            var raw = await reader.ReadToEndAsync();

            if (!string.IsNullOrWhiteSpace(raw))
            {
                try
                {
                    // Deserializing to object yields a JsonElement. Text that fails to parse, such
                    // as plain text or form data, is kept as the raw string instead.
                    payload = JsonSerializer.Deserialize<object>(raw);
                }
                catch (JsonException ex)
                {
                    _logger.LogDebug(ex, "[Webhooks] Non-JSON payload for token {Token}; using raw body.", token);
                    payload = raw;
                }
            }
        }

        // Merge query string into payload when Query.Count > 0.
        if (Request.Query.Count > 0)
        {
            // Each query value is flattened with StringValues.ToString, so a=1&a=2 becomes the
            // single string 1,2.
            var qs = Request.Query.ToDictionary(k => k.Key, k => (object)k.Value.ToString());
            // With a body, both parts are wrapped together, so a body of {"x":2} sent with ?a=1
            // becomes {body:{x:2}, query:{a:"1"}}. With no body, the query map alone is the
            // payload.
            payload = payload != null
                ? (object)new
                {
                    body   = payload,
                    query  = qs,
                }
                : qs;
        }

        // Dispatch reports whether a listener took the token. A false result ends the request with
        // 404 and writes no audit record.
        var dispatched = _dispatcher.Dispatch(token, payload);

        if (!dispatched)
            return NotFound(new { error = $"No active workflow listening on token '{token}'." });

        _auditLog.TryRecord(new AuditEvent
        {
            Action     = "WebhookPost",
            IpAddress  = ip,
            ResourceId = token,
            Outcome    = "Success",
        });

        return Ok(new { dispatched = true, token });
    }

    /// <summary>
    /// Simple GET invocation — query parameters are forwarded as the payload map.
    /// </summary>
    [HttpGet("{token}")]
    public IActionResult Get(string token)
    {
        string ip = HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";

        // Unlike POST, a rate-limited GET is answered with 429 without writing an audit event.
        if (!_rateLimiter.TryAcquire("webhook:" + ip,
                RateLimitPolicy.Webhook.Max, RateLimitPolicy.Webhook.Window))
        {
            return StatusCode(429, new { error = "Too many webhook requests." });
        }

        var payload = Request.Query.ToDictionary(k => k.Key, k => (object)k.Value.ToString());
        // An empty query map is sent as null, matching a POST that has neither a body nor a query.
        var dispatched = _dispatcher.Dispatch(token, payload.Count > 0 ? payload : null);

        if (!dispatched)
            return NotFound(new { error = $"No active workflow listening on token '{token}'." });

        _auditLog.TryRecord(new AuditEvent
        {
            Action     = "WebhookGet",
            IpAddress  = ip,
            ResourceId = token,
            Outcome    = "Success",
        });

        return Ok(new { dispatched = true, token });
    }
}
