using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Triggers;

namespace Dalsavik.Runtime;

/// <summary>
/// Starts a <see cref="HttpListener"/> on the webhook port declared by the bundle's
/// primary workflow, reading routes from every <see cref="RuntimeManifest"/> in the
/// bundle that carries a <c>WebhookTrigger</c> trigger node.
///
/// Each incoming request is routed by its path prefix, method-checked, and dispatched
/// to <see cref="IWebhookDispatcher"/> using the workflow's configured security token
/// (<c>?token=</c> query param or last path segment).
///
/// Idles immediately if the bundle contains no WebhookTrigger workflows.
/// </summary>
public sealed class RuntimeWebhookListener : BackgroundService
{
    // --- webhook route ----------------------------------------------------- //
    private readonly record struct WebhookRoute(
        string Token,
        string AllowedMethod,
        string WorkflowName,
        int    WorkflowId);
    // ---------------------------------------------------------------------- //

    // Upper bound of webhook handlers running at the same time.
    private const int MaxConcurrentRequests = 64;

    private readonly RuntimeBundleManifest     _bundle;
    private readonly IWebhookDispatcher        _dispatcher;
    private readonly ILogger<RuntimeWebhookListener> _log;

    // Route key = normalised path segment after "/webhook/" (e.g. "my-trigger").
    // Value = route metadata + workflow identity for dispatch logging.
    private readonly Dictionary<string, WebhookRoute> _routes = new(StringComparer.OrdinalIgnoreCase);

    // Bounds in-flight webhook handlers so sustained traffic cannot exhaust the thread pool
    // (the async accept loop is not throttled by HttpListener's own internal limit).
    private readonly SemaphoreSlim _concurrency = new(MaxConcurrentRequests, MaxConcurrentRequests);

    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy        = JsonNamingPolicy.CamelCase,
    };

    public RuntimeWebhookListener(
        RuntimeBundleManifest          bundle,
        IWebhookDispatcher             dispatcher,
        ILogger<RuntimeWebhookListener> log)
    {
        _bundle     = bundle;
        _dispatcher = dispatcher;
        _log        = log;
    }

    // ---------------------------------------------------------------------- //
    // BackgroundService
    // ---------------------------------------------------------------------- //

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Build route table from all WebhookTrigger workflows in the bundle
        var webhookWorkflows = _bundle.Workflows
            .Where(wf => wf.TriggerTypeId == "WebhookTrigger")
            .ToList();

        if (webhookWorkflows.Count == 0)
        {
            _log.LogInformation("RuntimeWebhookListener: no WebhookTrigger workflows. Listener not started.");
            return;
        }

        foreach (var wf in webhookWorkflows)
        {
            // A workflow without a usable token gets no route at all; it is logged and skipped
            // below rather than exposed unauthenticated.
            var token  = wf.TriggerConfig.GetValueOrDefault("token")?.ToString() ?? string.Empty;
            // Normalise to uppercase for comparison; "ANY" disables method enforcement.
            var method = wf.TriggerConfig.GetValueOrDefault("method")?.ToString()?.ToUpperInvariant() ?? "POST";
            // Prefixes are stored with leading and trailing slashes trimmed, so "/orders/" and
            // "orders" name the same route; an absent prefix becomes the root route "".
            var prefix = NormalisePath(wf.WebhookPathPrefix ?? string.Empty);

            if (string.IsNullOrWhiteSpace(token))
            {
                _log.LogError(
                    "RuntimeWebhookListener: no token configured for workflow '{Name}'. Skipping.",
                    wf.WorkflowName);
                continue;
            }

            // Two workflows with the same normalised prefix (compared case-insensitively) share
            // one key; the later one in bundle order replaces the earlier.
            _routes[prefix] = new WebhookRoute(token, method, wf.WorkflowName, wf.WorkflowId);
        }

        // Every webhook workflow may have been skipped for a missing token, leaving nothing to
        // serve.
        if (_routes.Count == 0)
        {
            _log.LogError("RuntimeWebhookListener: no valid webhook routes. Listener not started.");
            return;
        }

        // One port is shared by all routes and is taken from the primary workflow, even if that
        // workflow is not itself a webhook trigger.
        var port      = _bundle.PrimaryWorkflow.WebhookPort;
        // Only localhost is bound, so the listener accepts only requests addressed to that host
        // name.
        var urlPrefix = $"http://localhost:{port}/webhook/";

        using var listener = new HttpListener();
        listener.Prefixes.Add(urlPrefix);

        try
        {
            listener.Start();
        }
        catch (Exception ex)
        {
            _log.LogError(ex,
                "RuntimeWebhookListener: failed to start HttpListener on {Prefix}. " +
                "On Windows, run the install script as Administrator to register the URL ACL.",
                urlPrefix);
            return;
        }

        // Wake the blocking GetContextAsync on shutdown so the accept loop can exit. The stop
        // itself must not throw out of the callback, hence the guard around Stop().
        stoppingToken.Register(() => { try { listener.Stop(); } catch (Exception ex) { _log.LogDebug(ex, "[WebhookListener] Listener stop failed during shutdown."); } });

        _log.LogInformation(
            "RuntimeWebhookListener started on {Prefix} with {Count} route(s): {Routes}",
            urlPrefix,
            _routes.Count,
            string.Join(", ", _routes.Select(r => r.Key + " → " + r.Value.WorkflowName)));

        // Async accept loop: each request is dispatched on the thread pool without blocking the next accept
        while (!stoppingToken.IsCancellationRequested)
        {
            HttpListenerContext? ctx;
            try
            {
                ctx = await listener.GetContextAsync();
            }
            catch (ObjectDisposedException odEx)
            {
                _log.LogDebug(odEx, "[WebhookListener] Listener disposed; stopping accept loop.");
                break;
            }
            catch (HttpListenerException hEx) when (stoppingToken.IsCancellationRequested)
            {
                // HttpListener.Stop() during shutdown interrupts GetContextAsync
                _log.LogDebug(hEx, "[WebhookListener] Listener stopped during shutdown.");
                break;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "RuntimeWebhookListener: unexpected error accepting connection.");
                continue;
            }

            // Bound concurrency — answers 503 if no slot frees up in time
            _ = HandleRequestWithLimitAsync(ctx);
        }

        _log.LogInformation("RuntimeWebhookListener stopped.");
    }

    private async Task HandleRequestWithLimitAsync(HttpListenerContext ctx)
    {
        // Waits up to 30 s for one of the 64 slots; the wait is not tied to shutdown, so queued
        // requests can outlive the stopping token.
        var acquired = await _concurrency.WaitAsync(TimeSpan.FromSeconds(30));
        if (!acquired)
        {
            try
            {
                ctx.Response.StatusCode   = 503;
                ctx.Response.ContentType  = "application/json";
                ctx.Response.AddHeader("Retry-After", "5");
                var body = Encoding.UTF8.GetBytes("{\"error\":\"too many concurrent webhook requests\"}");
                await ctx.Response.OutputStream.WriteAsync(body);
            }
            catch (Exception ex) { _log.LogDebug(ex, "[WebhookListener] Could not write 503 response."); }
            finally { try { ctx.Response.Close(); } catch (Exception ex) { _log.LogDebug(ex, "[WebhookListener] Response close failed."); } }
            return;
        }
        try
        {
            // Each request gets its own 60 s budget for reading the body and writing the reply,
            // independent of service shutdown.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            await HandleRequestAsync(ctx, cts.Token);
        }
        finally
        {
            // Released only after a slot was acquired; the 503 path above returns before reaching
            // this try.
            _concurrency.Release();
        }
    }

    // ---------------------------------------------------------------------- //
    // Per-request handling
    // ---------------------------------------------------------------------- //

    private async Task HandleRequestAsync(HttpListenerContext ctx, CancellationToken ct)
    {
        var req = ctx.Request;
        var res = ctx.Response;

        try
        {
            // URL: /webhook/<path?query>
            var segments = req.Url?.AbsolutePath.TrimStart('/').Split('/', StringSplitOptions.RemoveEmptyEntries)
                           ?? Array.Empty<string>();

            // segments[0] == "webhook", segments[1..] == path after the /webhook/ prefix
            var afterWebhook = segments.Skip(1).ToArray();

            // Root route (empty path prefix): the token may follow /webhook/ directly.
            WebhookRoute? foundRoute = null;
            string?       suffixToken = null;
            var rootPath = string.Empty;

            // An empty-prefix route is taken first as a fallback; any named route matching the
            // first segment below overrides it, so with a root route, "/webhook/orders/abc" still
            // goes to "orders" if that route exists.
            if (_routes.TryGetValue(rootPath, out var soleRoute))
            {
                foundRoute  = soleRoute;
                // With a root route, the first segment after /webhook/ is read as the token, e.g.
                // "/webhook/abc123" gives "abc123".
                suffixToken = afterWebhook.Length > 0 ? afterWebhook[0] : null;
            }

            // Named route: /webhook/<path-prefix>[/...]
            foreach (var (prefix, route) in _routes)
            {
                if (string.IsNullOrEmpty(prefix)) continue;
                var prefixTrimmed = prefix.Trim('/');
                if (afterWebhook.Length > 0 &&
                    afterWebhook[0].Equals(prefixTrimmed, StringComparison.OrdinalIgnoreCase))
                {
                    foundRoute  = route;
                    // For a named route the token is the second segment, e.g.
                    // "/webhook/orders/abc123" gives "abc123"; further segments are ignored.
                    suffixToken = afterWebhook.Length > 1 ? afterWebhook[1] : null;
                    break;
                }
            }

            if (foundRoute is null)
            {
                res.StatusCode = 404;
                return;
            }

            // Method enforcement
            var reqMethod = req.HttpMethod.ToUpperInvariant();
            if (foundRoute.Value.AllowedMethod != "ANY" && reqMethod != foundRoute.Value.AllowedMethod)
            {
                res.StatusCode = 405; // Method Not Allowed
                res.AddHeader("Allow", foundRoute.Value.AllowedMethod);
                return;
            }

            // Token enforcement: check ?token= query param first, then last path segment
            var providedToken = req.QueryString["token"] ?? suffixToken;
            // A missing token compares as empty, and configured tokens are never empty because
            // blank ones were skipped when building routes, so a request without a token always
            // fails here.
            if (!ConstantTimeEquals(providedToken ?? string.Empty, foundRoute.Value.Token))
            {
                // A wrong token answers 404 rather than 401, the same as an unknown path, so a
                // caller cannot tell a valid path from an invalid one.
                res.StatusCode = 404;
                return;
            }

            // Deserialise optional JSON body
            object? payload = null;
            // A chunked request reports ContentLength64 as -1, so HasEntityBody is checked as well
            // to read its body.
            if (req.ContentLength64 > 0 || req.HasEntityBody)
            {
                using var reader = new StreamReader(req.InputStream, req.ContentEncoding ?? Encoding.UTF8);
                // Read with cancellation so a slow/abandoned upload cannot pin the handler.
                var raw = await reader.ReadToEndAsync(ct);
                try
                {
                    payload = JsonSerializer.Deserialize<object>(raw, _jsonOpts);
                }
                catch (JsonException ex)
                {
                    _log.LogDebug(ex, "[WebhookListener] Non-JSON payload; using raw body.");
                    // Non-JSON body — wrap the raw string so downstream mappings can still use it
                    payload = raw;
                }
            }
            else
            {
                // No body — expose query params as a dictionary
                var qs = req.QueryString;
                // The count can include "token" when it was given as a query parameter; it is
                // skipped below, and the payload stays null if no other parameter remains.
                if (qs.Count > 0)
                {
                    var dict = new Dictionary<string, object?>();
                    foreach (string? key in qs.Keys)
                    {
                        if (key is null or "token") continue;
                        dict[key] = qs[key];
                    }
                    payload = dict.Count > 0 ? dict : null;
                }
            }

            // The dispatcher is keyed by the route's token, not its path or workflow id.
            var accepted = _dispatcher.Dispatch(foundRoute.Value.Token, payload);

            if (!accepted)
            {
                res.StatusCode = 503;
                var busyBody = Encoding.UTF8.GetBytes("{\"error\":\"trigger not ready\"}");
                res.ContentType = "application/json";
                res.AddHeader("Retry-After", "2");
                await res.OutputStream.WriteAsync(busyBody, ct);
                return;
            }

            res.StatusCode  = 202; // Accepted
            res.ContentType = "application/json";
            var okBody = Encoding.UTF8.GetBytes("{\"accepted\":true}");
            await res.OutputStream.WriteAsync(okBody, ct);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "RuntimeWebhookListener: error processing request.");
            // Setting the status throws once headers have already been sent, for example after a
            // partial body write.
            try { res.StatusCode = 500; }
            catch (Exception ex2) { _log.LogDebug(ex2, "[WebhookListener] Could not set 500 status; response already written."); }
        }
        finally
        {
            try { res.Close(); } catch (Exception ex) { _log.LogDebug(ex, "[WebhookListener] Response close failed."); }
        }
    }

    // ---------------------------------------------------------------------- //
    // Helpers
    // ---------------------------------------------------------------------- //

    private static string NormalisePath(string path) =>
        path.Trim('/');

    /// <summary>Constant-time string comparison to prevent timing attacks on the security token.</summary>
    private static bool ConstantTimeEquals(string a, string b)
    {
        // Length mismatch is folded into diff instead of returning early, and the loop always runs
        // over the shorter length, so time depends on lengths but not on where characters first
        // differ.
        var diff = a.Length ^ b.Length;
        var len = Math.Min(a.Length, b.Length);
        for (var i = 0; i < len; i++)
            diff |= a[i] ^ b[i];
        return diff == 0;
    }
}
