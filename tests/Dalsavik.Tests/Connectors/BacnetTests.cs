using Dalsavik.Core.Engine;
using Dalsavik.Stubs.BacnetDevice;
using Dalsavik.Tests.Engine;
using static Dalsavik.Tests.Connectors.AutomationTests;

namespace Dalsavik.Tests.Connectors;

/// <summary>bacnet.* over BACnet/IP on loopback against the device stand-in.</summary>
// Shares a collection with the discovery probe tests: both BACnet clients bind UDP 47808.
[Collection("BACnet client port")]
public sealed class BacnetTests : IDisposable
{
    private readonly BacnetDeviceServer _device = new();
    private readonly EngineHarness _h = new();
    /// <summary>
    /// The harness is disposed before the device server it talks to.
    /// </summary>
    public void Dispose() { _h.Dispose(); _device.Dispose(); }

    private Dictionary<string, object?> At(string objectType, string instance, params (string K, object? V)[] kv)
    {
        // Every call targets the server's own port on loopback.
        var s = new Dictionary<string, object?> { ["ipAddress"] = "127.0.0.1", ["port"] = _device.Port.ToString(), ["deviceId"] = "1001",
            ["objectType"] = objectType, ["objectInstance"] = instance };
        foreach (var (k, v) in kv) s[k] = v;
        return s;
    }

    [Fact]
    public async Task Read_write_and_read_back_present_values()
    {
        _device.SetReal(0, 1, 85, 21.5f);   // analog-input 1, present-value
        var ctx = await _h.RunAsync(EngineHarness.Chain(
            ("bacnet.readProperty", At("analogInput", "1")),
            ("bacnet.writeProperty", At("analogValue", "2", ("value", "42.25"), ("priority", "8"))),
            ("bacnet.readProperty", At("analogValue", "2", ("propertyId", "presentValue")))), new { });
        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        // With no propertyId, the read returns the present-value set above.
        Assert.Equal(21.5, Out(ctx, "n1").GetProperty("value").GetDouble());
        // Reading back the value written at n2 shows the write landed: 42.25.
        Assert.Equal(42.25, Out(ctx, "n3").GetProperty("value").GetDouble());
    }

    [Fact]
    public async Task Writing_a_binary_value_sends_an_enumerated_present_value()
    {
        var ctx = await _h.RunAsync(EngineHarness.Chain(
            ("bacnet.writeProperty", At("binaryValue", "3", ("value", "true")))), new { });
        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        Assert.Equal(new byte[] { 0x91, 0x01 }, _device.Properties[(5, 3, 85)]);   // application tag 9 (enumerated), active
    }

    [Fact]
    public async Task Reading_an_unknown_object_fails()
    {
        // binaryInput 9 was never set on the device.
        var ctx = await RunOnceAsync(_h, EngineHarness.Chain(("bacnet.readProperty", At("binaryInput", "9"))), new { });
        Assert.Equal(WorkflowRunState.DeadLettered, ctx.State);
        Assert.Contains("Unable to read the BACnet property", ctx.ErrorMessage);
    }
}
