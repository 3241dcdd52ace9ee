using Dalsavik.Core.Engine;
using Dalsavik.Core.Triggers;
using Dalsavik.Tests.Engine;
using Microsoft.Extensions.DependencyInjection;

namespace Dalsavik.Tests.Connectors;

/// <summary>barcode.barcodeRead / barcodeParse and BarcodeScanTrigger against a socat pty pair standing in for the scanner.</summary>
public class BarcodeConnectorTests
{
    [Fact]
    public async Task Read_then_parse_detects_a_valid_ean13()
    {
        using var pty = new PtyPair();
        using var harness = new EngineHarness();
        // The read blocks its thread on the port, so the run goes to the pool while the test plays the scanner.
        var run = Task.Run(() => harness.RunAsync(EngineHarness.Chain(
            ("barcode.barcodeRead", new() { ["port"] = pty.PortA, ["timeoutMs"] = "5000", ["expectedFormat"] = "ean13" }),
            ("barcode.barcodeParse", new() { ["barcodeField"] = "barcode" }))));
        // The read returns the barcode without the CR LF.
        await pty.FeedUntilAsync("4006381333931\r\n", run);

        var ctx = await run;
        Assert.True(ctx.State == WorkflowRunState.Completed, ctx.ErrorMessage);
        Assert.Equal("4006381333931", ctx.Out("n1").GetProperty("barcode").GetString());
        var parsed = ctx.Out("n2");
        Assert.Equal("ean13", parsed.GetProperty("format").GetString());
        Assert.True(parsed.GetProperty("isValid").GetBoolean());
        // EAN-13 check: 400638133393 weighted 1,3,1,3… sums to 89, and (10 − 89 % 10) % 10 = 1,
        // the last digit.
        Assert.Equal("1", parsed.GetProperty("checkDigit").GetString());
    }

    [Fact]
    public async Task Scan_trigger_starts_a_run_that_carries_the_scan()
    {
        using var pty = new PtyPair();
        using var harness = new EngineHarness();
        // Single throws unless exactly one trigger has this TypeId.
        var trigger = harness.Services.GetServices<ITrigger>().Single(t => t.TypeId == "BarcodeScanTrigger");
        var graph = harness.Engine.ParseWorkflow(EngineHarness.Chain(("barcode.barcodeScanTrigger", new() { ["port"] = pty.PortA })));
        // The 10 s limit bounds how long listening waits for a scan.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        // As the trigger hosts do: listen with the node's config and run the workflow per event.
        async Task<Dalsavik.Core.Engine.ExecutionContext> FirstRun()
        {
            await foreach (var evt in trigger.ListenAsync(new() { ["port"] = pty.PortA }, cts.Token))
                return await harness.Engine.RunAsync(graph, evt.Payload, new ExecutionPolicy(), ct: CancellationToken.None);
            // Reached only if the listener ends without yielding an event.
            throw new InvalidOperationException("trigger ended without an event");
        }
        var run = FirstRun();
        await pty.FeedUntilAsync("ABC-123\n", run);

        var ctx = await run;
        cts.Cancel();
        Assert.True(ctx.State == WorkflowRunState.Completed, ctx.ErrorMessage);
        Assert.Equal("ABC-123", ctx.Out("n1").GetProperty("barcode").GetString());
    }

    [Fact]
    public async Task Read_times_out_when_no_scan_arrives()
    {
        using var pty = new PtyPair();
        using var harness = new EngineHarness();
        // Nothing is fed, so the 300 ms read times out, and with one attempt the run dead-letters.
        var ctx = await harness.RunOnceAsync(EngineHarness.Chain(("barcode.barcodeRead", new() { ["port"] = pty.PortA, ["timeoutMs"] = "300" })));

        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
        Assert.Contains("No barcode was detected in time", ctx.ErrorMessage);
    }
}
