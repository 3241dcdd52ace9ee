using Dalsavik.Core.Engine;
using Dalsavik.Tests.Engine;
using Opc.Ua.Client;
using static Dalsavik.Tests.Connectors.AutomationTests;

namespace Dalsavik.Tests.Connectors;

/// <summary>opcUa.* against the in-process address space of the OPC UA client stand-in.</summary>
public sealed class OpcUaTests : IDisposable
{
    /// <summary>
    /// Each test instance registers its own address space under a fresh URL, so tests never see
    /// each other's nodes or written values.
    /// </summary>
    private readonly string _url = $"opc.tcp://127.0.0.1:{LocalServer.FreePort()}";
    private readonly AddressSpace _space;
    private readonly EngineHarness _h = new();

    public OpcUaTests() => _space = AddressSpace.Register(_url)
        .AddObject("ns=2;s=Tank1", "Tank1")
        .AddVariable("ns=2;s=Tank1.Level", "Level", 42.5, "ns=2;s=Tank1")
        .AddVariable("ns=2;s=Tank1.Setpoint", "Setpoint", 10, "ns=2;s=Tank1");

    public void Dispose() { _h.Dispose(); _space.Dispose(); }

    /// <summary>
    /// Every step targets this test's endpoint with no security. Pairs passed in are applied
    /// afterwards, so they can override those defaults.
    /// </summary>
    private Dictionary<string, object?> At(params (string K, object? V)[] kv)
    {
        var s = new Dictionary<string, object?> { ["endpointUrl"] = _url, ["securityMode"] = "none" };
        foreach (var (k, v) in kv) s[k] = v;
        return s;
    }

    [Fact]
    public async Task Browse_read_and_write_nodes()
    {
        var ctx = await RunApprovedAsync(_h, EngineHarness.Chain(
            ("opcUa.browse", At(("browseNodeId", "ns=2;s=Tank1"))),
            ("opcUa.read", At(("nodeId", "ns=2;s=Tank1.Level"))),
            ("opcUa.write", At(("nodeId", "ns=2;s=Tank1.Setpoint"), ("value", "25"))),
            ("opcUa.read", At(("nodeId", "ns=2;s=Tank1.Setpoint")))), new { });
        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        var items = Out(ctx, "n1").GetProperty("items");
        // Browsing Tank1 yields only its two child variables, in the order they were added.
        Assert.Equal(["Level", "Setpoint"], items.EnumerateArray().Select(i => i.GetProperty("displayName").GetString()));
        Assert.Equal(42.5, Out(ctx, "n2").GetProperty("value").GetDouble());
        // The write sends the string "25", yet the node reads back, and is stored, as the integer
        // 25. This matches the int type of its starting value 10.
        Assert.Equal(25, Out(ctx, "n4").GetProperty("value").GetInt32());
        Assert.Equal(25, _space.ValueOf("ns=2;s=Tank1.Setpoint"));
    }

    [Fact]
    public async Task Unknown_node_and_unreachable_endpoint_fail()
    {
        // Reading a node id that is not in the address space dead-letters the run.
        var unknown = await RunOnceAsync(_h, EngineHarness.Chain(("opcUa.read", At(("nodeId", "ns=2;s=Nope")))), new { });
        Assert.Equal(WorkflowRunState.DeadLettered, unknown.State);
        var settings = At(("nodeId", "ns=2;s=Tank1.Level"));
        // A loopback endpoint that nothing registered gets an address space of its own; any other host is unreachable.
        settings["endpointUrl"] = "opc.tcp://plc.invalid:4840";
        var unreachable = await RunOnceAsync(_h, EngineHarness.Chain(("opcUa.read", settings)), new { });
        Assert.Equal(WorkflowRunState.DeadLettered, unreachable.State);
    }
}
