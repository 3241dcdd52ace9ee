using System.Text.Json;
using Dalsavik.Core.Engine;
using Dalsavik.Stubs.IoTHubService;
using Dalsavik.Tests.Engine;

namespace Dalsavik.Tests.Connectors;

/// <summary>
/// IoT Hub nodes through stubs/Microsoft.Azure.Devices (REST) against the stubs/IoTHubService hub stand-in,
/// reached through IOTHUB_ENDPOINT_URL.
/// </summary>
public class IoTHubConnectorTests : IAsyncLifetime
{
    private const string Key = "c2VjcmV0LWh1Yi1rZXktZm9yLXRlc3Rz";
    private IoTHubServiceServer _hub = null!;
    /// <summary>
    /// Built from the "service" policy and Key, the same values the hub was started with.
    /// </summary>
    private string Cs => _hub.ConnectionString("service", Key);

    public async Task InitializeAsync()
    {
        _hub = await IoTHubServiceServer.StartAsync("test-hub.azure-devices.net", "service", Key);
        // The variable is process-wide; DisposeAsync clears it so no later test reaches this hub
        // after it stops.
        Environment.SetEnvironmentVariable("IOTHUB_ENDPOINT_URL", _hub.BaseUrl);
        foreach (var id in new[] { "pump-1", "pump-2", "pump-3", "pump-4" }) _hub.Devices[id] = new();
        // pump-4 is registered but offline, so a direct method to it must fail.
        _hub.Devices["pump-4"].Online = false;
    }

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable("IOTHUB_ENDPOINT_URL", null);
        await _hub.DisposeAsync();
    }

    [Fact]
    public async Task Twin_patch_direct_method_and_c2d_reach_the_device()
    {
        using var h = new EngineHarness();
        var twin = await h.RunApprovedAsync(EngineHarness.Chain(("iothub.send", new()
            { ["connectionString"] = Cs, ["deviceId"] = "pump-1", ["operation"] = "twinPatch", ["messagePayload"] = "{\"fan\":\"on\"}" })),
            new Dictionary<string, object?> { ["interval"] = 30 });
        var method = await h.RunApprovedAsync(EngineHarness.Chain(("iothub.send", new()
            { ["connectionString"] = Cs, ["deviceId"] = "pump-2", ["operation"] = "directMethod", ["methodName"] = "reboot", ["messagePayload"] = "{\"delay\":5}" })),
            new Dictionary<string, object?>());
        // No operation is set, so the payload goes out as a cloud-to-device message with
        // messageProps as its properties.
        var c2d = await h.RunApprovedAsync(EngineHarness.Chain(("iothub.send", new()
            { ["connectionString"] = Cs, ["deviceId"] = "pump-3", ["messagePayload"] = "{\"cmd\":\"stop\"}", ["messageProps"] = "{\"prio\":\"high\"}" })),
            new Dictionary<string, object?>());

        Assert.Equal(WorkflowRunState.Completed, twin.State);
        Assert.Equal("{\"fan\":\"on\",\"interval\":30}", _hub.Devices["pump-1"].Desired.ToJsonString());
        // One patch must raise the twin version to 2.
        Assert.Equal(2, _hub.Devices["pump-1"].Version);
        Assert.Equal(WorkflowRunState.Completed, method.State);
        Assert.Equal(200, method.Out("n1").GetProperty("responseStatus").GetInt32());
        var answer = JsonDocument.Parse(method.Out("n1").GetProperty("responsePayload").GetString()!).RootElement;
        Assert.Equal("reboot", answer.GetProperty("method").GetString());
        Assert.Equal(5, answer.GetProperty("received").GetProperty("delay").GetInt32());
        Assert.Equal(WorkflowRunState.Completed, c2d.State);
        var (body, props) = Assert.Single(_hub.Devices["pump-3"].CloudToDevice);
        Assert.Equal("stop", JsonDocument.Parse(body).RootElement.GetProperty("cmd").GetString());
        Assert.Equal("high", props["prio"]);
    }

    [Fact]
    public async Task List_devices_returns_the_registry_up_to_max()
    {
        using var h = new EngineHarness();
        // Four devices exist; maxDevices 3 keeps the first three in registration order.
        var ctx = await h.RunApprovedAsync(EngineHarness.Chain(("iothub.listDevices", new() { ["connectionString"] = Cs, ["maxDevices"] = "3" })));
        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        var list = ctx.Out("n1");
        Assert.Equal(3, list.GetArrayLength());
        Assert.Equal("pump-3", list[2].GetProperty("deviceId").GetString());
        Assert.Equal("Connected", list[0].GetProperty("connectionState").GetString());
    }

    [Fact]
    public async Task Offline_device_wrong_key_and_missing_device_fail()
    {
        using var h = new EngineHarness();
        var ctx = await h.RunApprovedAsync(EngineHarness.Chain(("iothub.send", new()
            { ["connectionString"] = Cs, ["deviceId"] = "pump-4", ["operation"] = "directMethod" })));
        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
        // A key other than Key, so the hub rejects the request.
        ctx = await h.RunApprovedAsync(EngineHarness.Chain(("iothub.listDevices", new() { ["connectionString"] = _hub.ConnectionString("service", "d3Jvbmc=") })));
        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
        // No deviceId, so validation fails before any call.
        ctx = await h.RunApprovedAsync(EngineHarness.Chain(("iothub.send", new() { ["connectionString"] = Cs })));
        Assert.Contains("Device ID is required", ctx.ErrorMessage);
    }
}
