// Stand-in for the Stripe REST API calls the Stripe connector (002) makes: POST /v1/customers,
// /v1/payment_intents and /v1/refunds, form-encoded with a Bearer secret key. Objects are kept in
// memory and built from the posted fields; a wrong key answers 401 with a Stripe-style error.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Dalsavik.Stubs.StripeApi;

public sealed class StripeApiServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private int _next;
    public string BaseUrl { get; }
    public string SecretKey { get; }
    /// <summary>Payment intents by id with their amount, for refunds to check against.</summary>
    public ConcurrentDictionary<string, long> PaymentIntents { get; } = new();

    private StripeApiServer(WebApplication app, string key) { _app = app; SecretKey = key; BaseUrl = app.Urls.First(); }

    public static async Task<StripeApiServer> StartAsync(string secretKey = "sk_test_standin", int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        StripeApiServer? self = null;
        string NextId(string prefix) => $"{prefix}_{Interlocked.Increment(ref self!._next):D8}";
        IResult Error(int status, string type, string message) =>
            Results.Json(new { error = new { type, message } }, statusCode: status);

        app.Use(async (c, next) =>
        {
            if (c.Request.Headers.Authorization != $"Bearer {secretKey}")
            {
                c.Response.StatusCode = 401;
                await c.Response.WriteAsJsonAsync(new { error = new { type = "invalid_request_error", message = "Invalid API Key provided." } });
                return;
            }
            await next();
        });
        app.MapPost("/v1/customers", async (HttpContext c) =>
        {
            var f = await c.Request.ReadFormAsync();
            // Email is required here, unlike Stripe, which creates a customer even when no fields
            // are posted.
            if (string.IsNullOrEmpty(f["email"])) return Error(400, "invalid_request_error", "Missing email.");
            return Results.Json(new
            {
                id = NextId("cus"), @object = "customer", email = f["email"].ToString(),
                name = f["name"].ToString(), phone = f["phone"].ToString(), description = f["description"].ToString(),
                metadata = f.Keys.Where(k => k.StartsWith("metadata[")).ToDictionary(k => k[9..^1], k => f[k].ToString()),
            });
        });
        app.MapPost("/v1/payment_intents", async (HttpContext c) =>
        {
            var f = await c.Request.ReadFormAsync();
            if (!long.TryParse(f["amount"], out var amount) || amount <= 0)
                return Error(400, "invalid_request_error", "Invalid positive integer: amount.");
            var id = NextId("pi");
            self!.PaymentIntents[id] = amount;
            return Results.Json(new
            {
                id, @object = "payment_intent", amount, currency = f["currency"].ToString(),
                customer = string.IsNullOrEmpty(f["customer"]) ? null : f["customer"].ToString(),
                status = "requires_payment_method", client_secret = id + "_secret_" + self._next,
            });
        });
        app.MapPost("/v1/refunds", async (HttpContext c) =>
        {
            var f = await c.Request.ReadFormAsync();
            var pi = f["payment_intent"].ToString();
            if (!self!.PaymentIntents.TryGetValue(pi, out var paid))
                return Error(404, "invalid_request_error", $"No such payment_intent: '{pi}'");
            var amount = long.TryParse(f["amount"], out var a) ? a : paid;
            // This checks only against the whole intent amount. It does not subtract earlier
            // refunds or require a successful charge, unlike Stripe.
            if (amount > paid) return Error(400, "invalid_request_error", "Refund amount is greater than the charge.");
            return Results.Json(new
            {
                id = NextId("re"), @object = "refund", amount, payment_intent = pi, status = "succeeded",
                reason = string.IsNullOrEmpty(f["reason"]) ? null : f["reason"].ToString(),
            });
        });
        await app.StartAsync();
        self = new StripeApiServer(app, secretKey);
        return self;
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
