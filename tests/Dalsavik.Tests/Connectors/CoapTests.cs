using Dalsavik.Core.Engine;
using Dalsavik.Tests.Engine;
using static Dalsavik.Tests.Connectors.AutomationTests;

namespace Dalsavik.Tests.Connectors;

/// <summary>coap.* against Debian's coap-server-notls (libcoap3-bin); -d lets a PUT create resources.</summary>
public sealed class CoapTests : IDisposable
{
    /// <summary>
    /// CoAP runs over UDP, so the server is started with tcp: false.
    /// </summary>
    private readonly LocalServer _coap = new("coap-server-notls", p => $"-A 127.0.0.1 -p {p} -d 10", tcp: false);
    private readonly EngineHarness _h = new();
    public void Dispose() { _h.Dispose(); _coap.Dispose(); }

    /// <summary>
    /// Settings point at this test's server; later pairs replace the defaults or add keys.
    /// </summary>
    private Dictionary<string, object?> At(params (string K, object? V)[] kv)
    {
        var s = new Dictionary<string, object?> { ["host"] = "127.0.0.1", ["port"] = _coap.Port.ToString() };
        foreach (var (k, v) in kv) s[k] = v;
        return s;
    }

    [Fact]
    public async Task Put_get_and_discover_a_resource()
    {
        // Chain ids the nodes n1, n2, n3 in order. The put makes a new resource, so it answers
        // 2.01 (Created), not 2.04.
        var ctx = await _h.RunAsync(EngineHarness.Chain(
            ("coap.put", At(("path", "sensors/t1"), ("payload", "21.5"))),
            ("coap.get", At(("path", "sensors/t1"))),
            ("coap.discover", At())), new { });
        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        Assert.Equal("2.01", Out(ctx, "n1").GetProperty("responseCode").GetString());
        Assert.Equal("21.5", Out(ctx, "n2").GetProperty("value").GetString());
        Assert.Contains("sensors/t1", Out(ctx, "n3").GetProperty("linkFormat").GetString());
        // The discovered resource list carries a leading slash, while the raw link-format text is
        // only checked for the bare path.
        Assert.Contains("/sensors/t1", Out(ctx, "n3").GetProperty("resources").EnumerateArray().Select(r => r.GetString()));
    }

    [Fact]
    public async Task Get_of_a_missing_resource_fails()
    {
        // The missing path must end the run dead-lettered, not completed.
        var ctx = await RunOnceAsync(_h, EngineHarness.Chain(("coap.get", At(("path", "nothing/here")))), new { });
        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
    }
}
