using System.Text.Json;
using CanBusBridge.Protocol.Frames;
using CanBusBridge.Transport.Simulation;
using Dalsavik.Connector.Discovery;
using Dalsavik.Connectors.Infrastructure;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Discovery;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Triggers;
using Dalsavik.Tests.Engine;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Tests.Bridges;

/// <summary>
/// canBus.* through the engine on the code's own simulated bus, wired as the Runtime wires it
/// (TryAddCanBusConnector with CanBus:ForceSimulation=true).
/// </summary>
public class CanBusConnectorTests
{
    private static EngineHarness Harness() =>
        new();

    /// <summary>Injects the frames on the simulated interface every 100 ms until stopped.</summary>
    private static async Task PumpAsync(string iface, CancellationToken ct, params (uint Id, byte[] Data)[] frames)
    {
        // Cancellation inside Task.Delay is swallowed, so the pump ends through this check instead
        // of faulting the task the test awaits.
        while (!ct.IsCancellationRequested)
        {
            foreach (var (id, data) in frames)
                SimulatedCanSocketAdapter.InjectFrame(iface, new RawCanFrame { Id = id, Data = data });
            try { await Task.Delay(100, ct); } catch (OperationCanceledException) { }
        }
    }

    [Fact]
    public async Task Send_reaches_a_receive_on_the_same_interface_and_the_id_filter_applies()
    {
        using var h = Harness();
        // The receive is started first and not awaited. It must already be listening when a
        // matching frame goes out, or that frame is lost.
        var receive = h.RunOnceAsync(EngineHarness.Chain(("canBus.receive", new()
        {
            ["interface"] = "vcan-sr", ["timeoutMs"] = "3000", ["idFilters"] = "[{\"id\":\"0x123\"}]",
        })));
        // 0x124 is sent first so that the 0x123 filter has a frame to reject. The receive must
        // report 0x123, not the first frame on the bus.
        var send = EngineHarness.Chain(
            ("canBus.send", new() { ["interface"] = "vcan-sr", ["id"] = "0x124", ["dataHex"] = "01" }),
            ("canBus.send", new() { ["interface"] = "vcan-sr", ["id"] = "0x123", ["dataHex"] = "DEADBEEF" }));
        ExecutionContext? sent = null;
        // The receive may not be subscribed yet when the first send goes out, so the pair is
        // resent every 100 ms. Twenty tries (about 2 s) stay inside the 3000 ms receive timeout.
        for (var i = 0; i < 20 && !receive.IsCompleted; i++)
        {
            sent = await h.RunOnceAsync(send);
            await Task.WhenAny(receive, Task.Delay(100));
        }

        var ctx = await receive;
        Assert.Equal(WorkflowRunState.Completed, sent!.State);
        // n2 is the second send, the 0x123 frame that the receive matched.
        Assert.True(sent.Out("n2").GetProperty("ok").GetBoolean());
        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        var frame = ctx.Out("n1");
        Assert.True(frame.GetProperty("ok").GetBoolean());
        Assert.Equal(0x123, frame.GetProperty("id").GetInt32());
        Assert.Equal("DEADBEEF", frame.GetProperty("dataHex").GetString());
    }

    [Fact]
    public async Task Encode_then_decode_gives_the_signal_values_back()
    {
        // rpm has no littleEndian key and is written low byte first, while temp is big-endian.
        // With scale 0.5, -20.5 is stored as -41.
        const string schema = "{\"rpm\":{\"offset\":0,\"length\":2,\"type\":\"uint16\"},\"temp\":{\"offset\":2,\"length\":2,\"type\":\"int16\",\"scale\":0.5,\"littleEndian\":false}}";
        using var h = Harness();
        var ctx = await h.RunOnceAsync(EngineHarness.Chain(
            ("canBus.encode", new() { ["payloadSchema"] = schema, ["payloadLength"] = "4" }),
            ("canBus.decode", new() { ["payloadSchema"] = schema, ["id"] = "0x180" })),
            new { rpm = 3000, temp = -20.5 });

        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        // rpm 3000 = 0x0BB8, sent little-endian as B8 0B. temp raw -41 = 0xFFD7, sent big-endian
        // as FF D7.
        Assert.Equal("B80BFFD7", ctx.Out("n1").GetProperty("dataHex").GetString());
        var values = ctx.Out("n2").GetProperty("values");
        Assert.Equal(3000, values.GetProperty("rpm").GetDouble());
        Assert.Equal(-20.5, values.GetProperty("temp").GetDouble());
    }

    [Fact]
    public async Task Discovery_lists_the_simulated_interface_and_the_ids_seen_on_it()
    {
        using var h = Harness();
        using var stop = new CancellationTokenSource();
        // Frames are injected every 100 ms, so several repeats fall inside the 700 ms passive
        // listen. The device list is still expected to hold each ID once.
        var pump = PumpAsync("vcan-disc", stop.Token, (0x180, [1, 2]), (0x200, [3]));
        var ctx = await h.RunOnceAsync(EngineHarness.Chain(
            ("canBus.discoverInterfaces", new() { ["interfaceNames"] = "[\"vcan-disc\"]" }),
            ("canBus.discoverDevices", new() { ["interface"] = "vcan-disc", ["passiveListenDurationMs"] = "700" })));
        stop.Cancel();
        await pump;

        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        var iface = Assert.Single(ctx.Out("n1").GetProperty("interfaces").EnumerateArray());
        Assert.Equal("vcan-disc", iface.GetProperty("name").GetString());
        Assert.True(iface.GetProperty("isUp").GetBoolean());
        var ids = ctx.Out("n2").GetProperty("devices").EnumerateArray().Select(d => d.GetProperty("canIdHex").GetString()).Order();
        Assert.Equal(["0x180", "0x200"], ids);
    }

    [Fact]
    public async Task Message_trigger_starts_one_run_per_matching_frame()
    {
        using var h = Harness();
        var graph = JsonSerializer.Serialize(new
        {
            nodes = new object[]
            {
                new { id = "t", position = new { x = 0, y = 0 }, data = new { nodeType = "canBus.messageReceived", label = "t", settings = new Dictionary<string, object?> { ["interface"] = "vcan-trig", ["idFilters"] = "[{\"id\":\"0x180\"}]" } } },
                new { id = "n1", position = new { x = 200, y = 0 }, data = new { nodeType = "canBus.decode", label = "n1", settings = new Dictionary<string, object?> { ["payloadSchema"] = "{\"v\":{\"offset\":0,\"length\":1,\"type\":\"uint8\"}}" } } },
            },
            edges = new[] { new { id = "e0", source = "t", target = "n1" } },
        });
        // The trigger registration the Api stores beside the graph (RuntimeManifest.TriggerConfigJson).
        const string triggerConfig = "{\"typeId\":\"canBus.messageReceived\",\"config\":{\"interface\":\"vcan-trig\",\"idFilters\":\"[{\\\"id\\\":\\\"0x180\\\"}]\"}}";
        // The graph is run through the same deriver the Api uses, so the trigger config under test
        // comes from the stored registration and graph, not from hand-built settings.
        var envelope = JsonDocument.Parse(GraphTriggerConfigDeriver.Resolve(triggerConfig, graph)!).RootElement;
        var config = JsonSerializer.Deserialize<Dictionary<string, object?>>(envelope.GetProperty("config").GetRawText())!;
        var trigger = h.Services.GetServices<ITrigger>().Single(t => t.TypeId == envelope.GetProperty("typeId").GetString());

        // This hard 3 s cap ends the listen loop even if fewer than two frames ever match.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        var runs = new List<ExecutionContext>();
        // Only the two 0x180 frames pass the filter, so exactly two runs are expected, decoding 7
        // and 8 in that order.
        var frames = new (uint, byte)[] { (0x200, 9), (0x180, 7), (0x300, 9), (0x180, 8) };
        var injector = Task.Run(async () =>
        {
            // This 400 ms delay lets ListenAsync subscribe before the first frame is injected.
            await Task.Delay(400);
            foreach (var (id, b) in frames)
                SimulatedCanSocketAdapter.InjectFrame("vcan-trig", new RawCanFrame { Id = id, Data = [b] });
        });
        try
        {
            await foreach (var evt in trigger.ListenAsync(config, cts.Token))
            {
                runs.Add(await h.Engine.RunAsync(h.Engine.ParseWorkflow(graph), evt.Payload, new ExecutionPolicy(), evt.EventId));
                // After the second run, the test waits 300 ms so that any wrongly matched later
                // frame would still arrive and add a third run.
                if (runs.Count == 2) await Task.Delay(300);
                // The listen is stopped only after the injector has sent every frame, so the count
                // of 2 covers the whole sequence.
                if (runs.Count >= 2 && injector.IsCompleted) cts.CancelAfter(200);
            }
        }
        catch (OperationCanceledException) { }

        Assert.Equal(2, runs.Count);
        Assert.All(runs, r => Assert.True(r.State == WorkflowRunState.Completed, r.ErrorMessage));
        Assert.Equal([7.0, 8.0], runs.Select(r => r.Out("n1").GetProperty("values").GetProperty("v").GetDouble()));
    }

    [Fact]
    public async Task Probe_and_heartbeat_see_the_simulated_bus()
    {
        var probe = new CanBusDiscoveryProbe(NullLogger<CanBusDiscoveryProbe>.Instance);
        var found = new List<DiscoveredDevice>();
        await probe.ProbeAsync(new DiscoveryOptions
        {
            Protocols = ["canbus"],
            ExtraOptions = new() { ["canbus.interfaceName"] = "vcan-probe", ["canbus.passiveListenSeconds"] = "1", ["canbus.forceSimulation"] = "true" },
        }, d => { lock (found) found.Add(d); }, CancellationToken.None);
        Assert.Contains(found, d => d.Protocol == "canbus" && d.Address.Contains("180", StringComparison.OrdinalIgnoreCase));

        var adapter = new CanBusReachabilityAdapter("dev-1", new Dictionary<string, object?>
        {
            ["heartbeat:canbus:interface"] = "vcan-hb", ["heartbeat:canbus:forceSimulation"] = "true", ["heartbeat:canbus:canId"] = "0x180",
        });
        // No frame is on vcan-hb yet. A device never seen is expected to be Unknown, not Offline.
        await adapter.SyncReachabilityAsync(CancellationToken.None);
        Assert.Equal(DeviceHealthStatus.Unknown, adapter.EvaluateHealth(DateTime.UtcNow));

        using var stop = new CancellationTokenSource();
        var pump = PumpAsync("vcan-hb", stop.Token, (0x180, [1]));
        await adapter.SyncReachabilityAsync(CancellationToken.None);
        stop.Cancel();
        await pump;
        Assert.Equal(DeviceHealthStatus.Healthy, adapter.EvaluateHealth(DateTime.UtcNow));
    }

    [Fact]
    public async Task Heartbeat_for_an_extended_id_ignores_other_frames_with_the_same_low_bits()
    {
        var adapter = new CanBusReachabilityAdapter("dev-2", new Dictionary<string, object?>
        {
            ["heartbeat:canbus:interface"] = "vcan-hbx", ["heartbeat:canbus:forceSimulation"] = "true", ["heartbeat:canbus:canId"] = "0x18FF0180",
        });

        using (var stop = new CancellationTokenSource())
        {
            // A standard frame 0x180 shares its low bits with 0x18FF0180. Because the heartbeat is
            // for the extended ID, this frame must not count.
            var pump = PumpAsync("vcan-hbx", stop.Token, (0x180, [1]));
            await adapter.SyncReachabilityAsync(CancellationToken.None);
            stop.Cancel();
            await pump;
        }
        Assert.Equal(DeviceHealthStatus.Unknown, adapter.EvaluateHealth(DateTime.UtcNow));

        using var stopOwn = new CancellationTokenSource();
        var own = Task.Run(async () =>
        {
            while (!stopOwn.IsCancellationRequested)
            {
                // IsExtended must be set; the same numeric ID as a standard frame is expected not
                // to satisfy the heartbeat.
                SimulatedCanSocketAdapter.InjectFrame("vcan-hbx", new RawCanFrame { Id = 0x18FF0180, Data = [1], IsExtended = true });
                try { await Task.Delay(100, stopOwn.Token); } catch (OperationCanceledException) { }
            }
        });
        await adapter.SyncReachabilityAsync(CancellationToken.None);
        stopOwn.Cancel();
        await own;
        Assert.Equal(DeviceHealthStatus.Healthy, adapter.EvaluateHealth(DateTime.UtcNow));
    }

    [Fact]
    public async Task Missing_interface_and_bad_payload_fail_the_step()
    {
        using var h = Harness();
        var noInterface = await h.RunOnceAsync(EngineHarness.Chain(("canBus.send", new() { ["id"] = "0x10", ["dataHex"] = "00" })));
        // This is 9 data bytes, more than the 8 a classic CAN frame carries.
        var badHex = await h.RunOnceAsync(EngineHarness.Chain(("canBus.send", new() { ["interface"] = "vcan-err", ["id"] = "0x10", ["dataHex"] = "0011223344556677AA" })));

        Assert.Equal(WorkflowRunState.DeadLettered, noInterface.State);
        Assert.Contains("'interface' is required", noInterface.ErrorMessage);
        Assert.Equal(WorkflowRunState.DeadLettered, badHex.State);
    }
}
