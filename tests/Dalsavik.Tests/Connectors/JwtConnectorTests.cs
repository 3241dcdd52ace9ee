using Dalsavik.Core.Engine;
using Dalsavik.Tests.Engine;

namespace Dalsavik.Tests.Connectors;

public class JwtConnectorTests
{
    [Fact]
    public async Task SignedToken_VerifiesWithItsSecretOnly()
    {
        using var h = new EngineHarness();
        var signed = await h.RunAsync(EngineHarness.Chain(("jwt.sign", new()
            { ["algorithm"] = "HS384", ["secretKey"] = "s3cret", ["payload"] = "{\"role\":\"operator\"}", ["subject"] = "u42", ["expiresInSeconds"] = "600" })));
        Assert.Equal(WorkflowRunState.Completed, signed.State);
        var token = signed.Out("n1").GetProperty("token").GetString()!;

        // The token arrives as the trigger payload; verify reads it from its input.
        var verify = EngineHarness.Chain(("jwt.verify", new() { ["algorithm"] = "HS384", ["secretKey"] = "s3cret" }));
        // A mismatched token yields valid false in the output instead of failing the run.
        var ok = (await h.RunAsync(verify, token)).Out("n1");
        Assert.True(ok.GetProperty("valid").GetBoolean());
        Assert.Equal("u42", ok.GetProperty("payload").GetProperty("sub").GetString());
        Assert.Equal("operator", ok.GetProperty("payload").GetProperty("role").GetString());

        // Replaces the last two signature characters with ones that surely differ, so the
        // signature no longer matches.
        var tampered = token[..^2] + (token[^2] == 'A' ? "BB" : "AA");
        Assert.False((await h.RunAsync(verify, tampered)).Out("n1").GetProperty("valid").GetBoolean());
        var otherSecret = EngineHarness.Chain(("jwt.verify", new() { ["algorithm"] = "HS384", ["secretKey"] = "other" }));
        // The same token under another secret must not verify.
        Assert.False((await h.RunAsync(otherSecret, token)).Out("n1").GetProperty("valid").GetBoolean());
    }

    [Fact]
    public async Task Sign_WithoutSecret_FailsTheRun()
    {
        using var h = new EngineHarness();
        var ctx = await h.RunOnceAsync(EngineHarness.Chain(("jwt.sign", new() { ["payload"] = "{}" })));
        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
        // The message is matched exactly.
        Assert.Equal("Secret Key is required.", ctx.ErrorMessage);
    }
}
