using System.Net;
using Dalsavik.Core.Engine;
using Dalsavik.Stubs.MdnsResponder;
using Dalsavik.Tests.Engine;

namespace Dalsavik.Tests.Connectors;

/// <summary>mDNS browse/resolve against the stubs/MdnsResponder in a private network namespace.</summary>
public class MdnsConnectorTests
{
    [Fact]
    public void Browse_and_resolve_find_the_published_service()
    {
        using var ns = new NetNamespace();
        using var h = new EngineHarness();
        var ctx = ns.Run(async () =>
        {
            using var responder = new MdnsResponder(new MdnsService("Lobby Printer", "_ipp._tcp",
                IPAddress.Parse("10.20.30.40"), 631, new Dictionary<string, string> { ["rp"] = "ipp/print" }));
            return await h.RunAsync(EngineHarness.Chain(
                ("mdns.browse", new() { ["serviceType"] = "_ipp._tcp", ["waitSeconds"] = "1" }),
                ("mdns.browse", new() { ["serviceType"] = "_smb._tcp", ["waitSeconds"] = "1" }),
                ("mdns.resolve", new() { ["instanceName"] = "Lobby Printer._ipp._tcp.local", ["waitSeconds"] = "2" })));
        });

        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        var browse = ctx.Out("n1");
        Assert.Equal(1, browse.GetProperty("hostCount").GetInt32());
        Assert.Equal("127.0.0.1", browse.GetProperty("hosts")[0].GetProperty("ip").GetString());
        Assert.Equal("Lobby Printer", browse.GetProperty("hosts")[0].GetProperty("serviceName").GetString());
        Assert.Equal(0, ctx.Out("n2").GetProperty("hostCount").GetInt32());
        var resolve = ctx.Out("n3");
        Assert.True(resolve.GetProperty("resolved").GetBoolean());
        Assert.Equal("10.20.30.40", resolve.GetProperty("ipAddress").GetString());
        Assert.Equal(631, resolve.GetProperty("port").GetInt32());
        Assert.Equal("ipp/print", resolve.GetProperty("txtRecords").GetProperty("rp").GetString());
    }

    [Fact]
    public async Task Resolve_without_instance_name_fails()
    {
        using var h = new EngineHarness();
        var ctx = await h.RunOnceAsync(EngineHarness.Chain(("mdns.resolve", new() { ["instanceName"] = "  " })));
        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
        Assert.Contains("instanceName is required", ctx.ErrorMessage);
    }
}
