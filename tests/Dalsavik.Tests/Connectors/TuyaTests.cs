using System.Text.Json;
using Dalsavik.Core.Engine;
using Dalsavik.Stubs.TuyaDevice;
using Dalsavik.Tests.Engine;
using static Dalsavik.Tests.Connectors.AutomationTests;

namespace Dalsavik.Tests.Connectors;

/// <summary>tuya.* over protocol 3.3 against the device stand-in on 127.0.0.7:6668.</summary>
public sealed class TuyaTests : IAsyncLifetime
{
    private const string Key = "0123456789abcdef";
    /// <summary>
    /// The device answers only to this id and key, which At() sends by default.
    /// </summary>
    private readonly TuyaDeviceServer _device = new("127.0.0.7", "bf01dev", Key);
    private readonly EngineHarness _h = new();
    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>TuyaConnectionManager is only IAsyncDisposable, so the container is disposed asynchronously first.</summary>
    public async Task DisposeAsync() { await _h.Services.DisposeAsync(); _h.Dispose(); _device.Dispose(); }

    /// <summary>
    /// Settings that address the test device with the given local key; extra pairs are added or
    /// override these.
    /// </summary>
    private static Dictionary<string, object?> At(string key, params (string K, object? V)[] kv)
    {
        var s = new Dictionary<string, object?> { ["deviceIp"] = "127.0.0.7", ["deviceId"] = "bf01dev", ["localKey"] = key };
        foreach (var (k, v) in kv) s[k] = v;
        return s;
    }

    [Fact]
    public async Task Send_commands_then_read_status()
    {
        // DP 22 is preset to 300 so getStatus reports a brightness that no command wrote; DPs 20
        // and 23 come from the two commands.
        _device.Dps["22"] = JsonSerializer.SerializeToElement(300);
        // Any approval or arm gate a command stops at is passed, as an operator would pass it.
        var ctx = await RunApprovedAsync(_h, EngineHarness.Chain(
            ("tuya.sendCommand", At(Key, ("dpIndex", "20"), ("dpValue", "true"))),
            ("tuya.sendCommand", At(Key, ("dpIndex", "23"), ("dpValue", "500"))),
            ("tuya.getStatus", At(Key))), new { });
        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        Assert.True(Out(ctx, "n1").GetProperty("dps").GetProperty("20").GetBoolean());
        var status = Out(ctx, "n3");
        // getStatus names the DPs: 20 is switch, 22 is brightness and 23 is colorTemp.
        Assert.True(status.GetProperty("switch").GetBoolean());
        Assert.Equal(300, status.GetProperty("brightness").GetInt32());
        Assert.Equal(500, status.GetProperty("colorTemp").GetInt32());
    }

    [Fact]
    public async Task Wrong_local_key_fails()
    {
        // This key has the same length but is not the device's own key, so the run must
        // dead-letter and no DP may be written.
        var ctx = await RunOnceAsync(_h, EngineHarness.Chain(("tuya.getStatus", At("fedcba9876543210"))), new { });
        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
        Assert.Empty(_device.Dps);
    }
}
