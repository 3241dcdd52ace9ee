using Dalsavik.Core.Engine;
using Dalsavik.Stubs.StripeApi;
using Dalsavik.Tests.Engine;

namespace Dalsavik.Tests.Runtime;

/// <summary>The Stripe connector (002) through the engine, against the Stripe stand-in.</summary>
public sealed class StripeConnectorTests : IAsyncLifetime
{
    private StripeApiServer _stripe = null!;
    private readonly EngineHarness _harness = new();

    public async Task InitializeAsync() => _stripe = await StripeApiServer.StartAsync();

    public async Task DisposeAsync()
    {
        _harness.Dispose();
        await _stripe.DisposeAsync();
    }

    private Dictionary<string, object?> Settings(params (string Key, object? Value)[] extra)
    {
        var s = new Dictionary<string, object?> { ["secretKey"] = _stripe.SecretKey, ["apiBaseUrl"] = _stripe.BaseUrl };
        // Later keys overwrite earlier ones, so extras can replace secretKey or apiBaseUrl.
        foreach (var (k, v) in extra) s[k] = v;
        return s;
    }

    [Fact]
    public async Task CustomerPaymentAndRefund_RunAgainstTheApi()
    {
        var ctx = await _harness.RunAsync(EngineHarness.Chain(
            ("stripe.createCustomer", Settings(("email", "ann@example.com"), ("name", "Ann"))),
            ("stripe.createPaymentIntent", Settings(("amount", "1234"), ("currency", "eur")))));
        Assert.True(ctx.State == WorkflowRunState.Completed, ctx.ErrorMessage);
        // Outputs are serialized so the checks match JSON text whatever type the node returns; the
        // chain's steps are read back as n1 and n2 in order.
        var customer = System.Text.Json.JsonSerializer.Serialize(ctx.NodeOutputs["n1"]);
        Assert.Contains("\"email\":\"ann@example.com\"", customer);
        Assert.Contains("\"id\":\"cus_", customer);
        var intent = System.Text.Json.JsonSerializer.Serialize(ctx.NodeOutputs["n2"]);
        // The amount is given as the string "1234" but must come back as the JSON number 1234.
        Assert.Contains("\"amount\":1234", intent);

        // The server keeps every payment intent it has created; the first run made exactly one, so
        // Single takes its id and throws if there were none or several.
        var piId = _stripe.PaymentIntents.Keys.Single();
        var refund = await _harness.RunAsync(EngineHarness.Chain(
            ("stripe.refundPayment", Settings(("paymentIntentId", piId), ("amount", "200")))));
        Assert.Equal(WorkflowRunState.Completed, refund.State);
        Assert.Contains("\"amount\":200", System.Text.Json.JsonSerializer.Serialize(refund.NodeOutputs["n1"]));
    }

    [Fact]
    public async Task WrongKeyOrMissingEmail_FailsTheStep()
    {
        var wrongKey = Settings(("email", "ann@example.com"));
        wrongKey["secretKey"] = "sk_test_wrong";
        // A single attempt, so the rejected key ends the run instead of being retried.
        var ctx = await RunOnceAsync(EngineHarness.Chain(("stripe.createCustomer", wrongKey)));
        Assert.NotEqual(WorkflowRunState.Completed, ctx.State);
        Assert.Contains("verify the secret key", ctx.ErrorMessage);

        ctx = await RunOnceAsync(EngineHarness.Chain(("stripe.createCustomer", Settings())));
        Assert.NotEqual(WorkflowRunState.Completed, ctx.State);
        Assert.Contains("Email is required", ctx.ErrorMessage);
    }

    /// <summary>One attempt per step, so a failing step ends the run at once.</summary>
    private Task<Dalsavik.Core.Engine.ExecutionContext> RunOnceAsync(string graph) =>
        _harness.Engine.RunAsync(_harness.Engine.ParseWorkflow(graph), null,
            new ExecutionPolicy { Retry = new RetryPolicy { MaxAttempts = 1 } });
}
