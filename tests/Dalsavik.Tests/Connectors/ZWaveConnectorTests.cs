using Dalsavik.Core.Engine;
using Dalsavik.Stubs.ZWaveJsUi;
using Dalsavik.Tests.Engine;

namespace Dalsavik.Tests.Connectors;

/// <summary>Z-Wave nodes against the stubs/ZWaveJsUi stand-in.</summary>
public class ZWaveConnectorTests
{
    [Fact]
    public async Task Command_is_written_and_read_back_through_node_info_and_list()
    {
        // The server accepts only the key "k1".
        await using var zw = await ZWaveJsUiServer.StartAsync(apiKey: "k1");
        zw.Nodes[5] = new() { Id = 5, Name = "Hall dimmer" };
        zw.Nodes[2] = new() { Id = 2, Name = "Door" };
        using var h = new EngineHarness();
        var common = new Dictionary<string, object?> { ["apiUrl"] = zw.BaseUrl + "/", ["apiKey"] = "k1" };
        // new(common) gives each node its own copy of the shared settings.
        var ctx = await h.RunApprovedAsync(EngineHarness.Chain(
            ("zwave.sendCommand", new(common) { ["nodeId"] = "5", ["commandClass"] = "38", ["property"] = "targetValue", ["value"] = "60" }),
            ("zwave.getNodeInfo", new(common) { ["nodeId"] = "5" }),
            ("zwave.getNodeList", new(common))));

        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        Assert.Equal(200, ctx.Out("n1").GetProperty("httpStatus").GetInt32());
        // Values are keyed as commandClass-0-property, so the 60 written to class 38 is read back
        // under "38-0-targetValue".
        Assert.Equal(60, ctx.Out("n2").GetProperty("values").GetProperty("38-0-targetValue").GetInt32());
        var list = ctx.Out("n3");
        Assert.Equal(2, list.GetArrayLength());
        // Node 5 was added first, yet Door (id 2) is expected first in the list.
        Assert.Equal("Door", list[0].GetProperty("name").GetString());
    }

    [Fact]
    public async Task Wrong_api_key_or_missing_node_id_fails()
    {
        await using var zw = await ZWaveJsUiServer.StartAsync(apiKey: "k1");
        using var h = new EngineHarness();
        var ctx = await h.RunOnceAsync(EngineHarness.Chain(("zwave.getNodeList", new() { ["apiUrl"] = zw.BaseUrl, ["apiKey"] = "bad" })));
        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
        // The key is valid here, so the only fault is the missing nodeId.
        ctx = await h.RunOnceAsync(EngineHarness.Chain(("zwave.getNodeInfo", new() { ["apiUrl"] = zw.BaseUrl, ["apiKey"] = "k1" })));
        Assert.Contains("nodeId is required", ctx.ErrorMessage);
    }
}
