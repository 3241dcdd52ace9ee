using Dalsavik.Connector.Discovery;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Discovery;
using Dalsavik.Core.Engine;
using Dalsavik.Stubs.ModbusServer;
using Dalsavik.Tests.Engine;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dalsavik.Tests.Bridges;

/// <summary>modbusTcp.* through the engine against stubs/modbus-server on 127.0.0.1.</summary>
public class ModbusTcpConnectorTests
{
    private static Dictionary<string, object?> Op(ModbusTcpServer server, string operation, int start, Dictionary<string, object?>? more = null)
    {
        var s = new Dictionary<string, object?> { ["host"] = "127.0.0.1", ["port"] = server.Port.ToString(), ["unitId"] = "1", ["operation"] = operation, ["startAddress"] = start.ToString() };
        foreach (var kv in more ?? new()) s[kv.Key] = kv.Value;
        return s;
    }

    [Fact]
    public async Task Reads_decode_every_area_and_type()
    {
        using var server = new ModbusTcpServer([1]);
        var unit = server.Units[1];
        unit.Coils[1] = unit.Coils[3] = true;
        unit.DiscreteInputs[0] = true;
        unit.HoldingRegisters[0] = 0xFFFE;
        unit.HoldingRegisters[1] = 0x4049; unit.HoldingRegisters[2] = 0x0FD0;
        unit.InputRegisters[5] = 0x0001; unit.InputRegisters[6] = 0x0002;
        unit.InputRegisters[7] = 0xFFFF; unit.InputRegisters[8] = 0xFFFE;

        using var h = new EngineHarness();
        var ctx = await h.RunOnceAsync(EngineHarness.Chain(
            ("modbusTcp.request", Op(server, "readCoils", 0, new() { ["count"] = "8" })),
            ("modbusTcp.request", Op(server, "readDiscreteInputs", 0, new() { ["count"] = "2" })),
            ("modbusTcp.request", Op(server, "readHoldingRegisters", 0, new() { ["dataType"] = "int16" })),
            ("modbusTcp.request", Op(server, "readHoldingRegisters", 1, new() { ["count"] = "2", ["dataType"] = "float32" })),
            ("modbusTcp.request", Op(server, "readInputRegisters", 5, new() { ["count"] = "2", ["dataType"] = "uint32" })),
            ("modbusTcp.request", Op(server, "readInputRegisters", 5, new() { ["count"] = "2", ["dataType"] = "uint32", ["wordOrder"] = "wordSwap" })),
            ("modbusTcp.request", Op(server, "readInputRegisters", 7, new() { ["count"] = "2", ["dataType"] = "int32" })),
            ("modbusTcp.request", Op(server, "readInputRegisters", 5, new() { ["dataType"] = "bool" })),
            ("modbusTcp.request", Op(server, "readHoldingRegisters", 40001, new() { ["dataType"] = "int16" }))));

        Assert.True(ctx.State == WorkflowRunState.Completed, ctx.ErrorMessage);
        Assert.Equal(Convert.ToBase64String([0b0000_1010]), ctx.Out("n1").GetProperty("coils").GetString());
        Assert.Equal(Convert.ToBase64String([0b0000_0001]), ctx.Out("n2").GetProperty("inputs").GetString());
        Assert.Equal(-2, ctx.Out("n3").GetProperty("values").GetInt32());
        Assert.Equal(3.14159f, ctx.Out("n4").GetProperty("values").GetSingle(), 5);
        Assert.Equal(0x00010002u, ctx.Out("n5").GetProperty("values").GetUInt32());
        Assert.Equal(0x00020001u, ctx.Out("n6").GetProperty("values").GetUInt32());
        Assert.Equal(-2, ctx.Out("n7").GetProperty("values").GetInt32());
        Assert.True(ctx.Out("n8").GetProperty("values").GetBoolean());
        Assert.Equal(-2, ctx.Out("n9").GetProperty("values").GetInt32()); // reference 40001 is holding register 0
    }

    [Fact]
    public async Task Writes_are_read_back()
    {
        using var server = new ModbusTcpServer([1]);
        using var h = new EngineHarness();
        var ctx = await h.RunOnceAsync(EngineHarness.Chain(
            ("modbusTcp.request", Op(server, "writeSingleCoil", 4, new() { ["writeValue"] = "true" })),
            ("modbusTcp.request", Op(server, "writeSingleRegister", 10, new() { ["writeValue"] = "1234" })),
            ("modbusTcp.request", Op(server, "writeMultipleRegisters", 20, new() { ["writeValues"] = "7,8,9" })),
            ("modbusTcp.request", Op(server, "readCoils", 4)),
            ("modbusTcp.request", Op(server, "readHoldingRegisters", 10, new() { ["dataType"] = "uint16" })),
            ("modbusTcp.request", Op(server, "readHoldingRegisters", 20, new() { ["count"] = "3" }))));

        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        Assert.True(server.Units[1].Coils[4]);
        Assert.Equal(Convert.ToBase64String([1]), ctx.Out("n4").GetProperty("coils").GetString());
        Assert.Equal(1234, ctx.Out("n5").GetProperty("values").GetInt32());
        Assert.Equal([7, 8, 9], ctx.Out("n6").GetProperty("registers").EnumerateArray().Select(e => e.GetInt32()));
    }

    [Fact]
    public async Task Test_connection_and_slave_discovery_report_units_and_exception_codes()
    {
        using var server = new ModbusTcpServer([1, 3], size: 50);
        using var h = new EngineHarness();
        var target = new Dictionary<string, object?> { ["host"] = "127.0.0.1", ["port"] = server.Port.ToString() };
        var ctx = await h.RunOnceAsync(EngineHarness.Chain(
            ("modbusTcp.testConnection", new(target) { ["unitId"] = "3" }),
            ("modbusTcp.testConnection", new(target) { ["unitId"] = "1", ["probeRegisterAddress"] = "60" }),
            ("modbusTcp.discoverSlaves", new(target) { ["unitIdStart"] = "1", ["unitIdEnd"] = "5", ["timeoutMs"] = "1000" })));

        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        Assert.False(ctx.Out("n1").GetProperty("isExceptionResponse").GetBoolean());
        // Register 60 lies past the 50-register table: the device answers "illegal data address".
        Assert.True(ctx.Out("n2").GetProperty("isExceptionResponse").GetBoolean());
        Assert.Equal(2, ctx.Out("n2").GetProperty("exceptionCode").GetInt32());
        var slaves = ctx.Out("n3");
        Assert.Equal(2, slaves.GetProperty("found").GetInt32());
        Assert.Equal([1, 3], slaves.GetProperty("slaves").EnumerateArray().Select(s => s.GetProperty("unitId").GetInt32()));
    }

    [Fact]
    public async Task Illegal_address_and_refused_connection_fail_the_step()
    {
        using var server = new ModbusTcpServer([1], size: 10);
        var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        closed.Start();
        var closedPort = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();

        using var h = new EngineHarness();
        var illegal = await h.RunOnceAsync(EngineHarness.Chain(("modbusTcp.request", Op(server, "readHoldingRegisters", 8, new() { ["count"] = "5" }))));
        var refused = await h.RunOnceAsync(EngineHarness.Chain(("modbusTcp.testConnection",
            new Dictionary<string, object?> { ["host"] = "127.0.0.1", ["port"] = closedPort.ToString() })));

        Assert.Equal(WorkflowRunState.DeadLettered, illegal.State);
        Assert.Contains("Modbus request", illegal.ErrorMessage);
        Assert.Equal(WorkflowRunState.DeadLettered, refused.State);
        Assert.Contains("refused", refused.ErrorMessage, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task Probe_finds_the_server_and_heartbeat_follows_it()
    {
        var server = new ModbusTcpServer([2]);
        var found = new List<DiscoveredDevice>();
        await new ModbusDiscoveryProbe(NullLogger<ModbusDiscoveryProbe>.Instance).ProbeAsync(new DiscoveryOptions
        {
            Protocols = ["modbus"],
            ExtraOptions = new() { ["modbus.hosts"] = "127.0.0.1", ["modbus.port"] = server.Port.ToString() },
        }, d => { lock (found) found.Add(d); }, CancellationToken.None);

        var device = Assert.Single(found);
        Assert.Equal("127.0.0.1", device.Address);
        Assert.Equal("2", device.Metadata["unitId"]);
        var adapter = new ModbusReachabilityAdapter("plc-1", new Dictionary<string, object?>
        {
            ["heartbeat:modbus:host"] = device.Address, ["heartbeat:modbus:port"] = device.Metadata["port"], ["heartbeat:modbus:unitId"] = "2",
            ["heartbeat:intervalSeconds"] = "1",
        });
        await adapter.SyncReachabilityAsync(CancellationToken.None);
        var seenAt = adapter.LastHeartbeatAt;
        Assert.Equal(DeviceHealthStatus.Healthy, adapter.EvaluateHealth(DateTime.UtcNow));

        server.Dispose();
        await adapter.SyncReachabilityAsync(CancellationToken.None);
        Assert.Equal(seenAt, adapter.LastHeartbeatAt);
        Assert.Equal(DeviceHealthStatus.Offline, adapter.EvaluateHealth(seenAt!.Value.AddSeconds(3)));
    }
}
