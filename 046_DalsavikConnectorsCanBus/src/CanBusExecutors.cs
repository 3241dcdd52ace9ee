using CanBusBridge.Core.Exceptions;
using CanBusBridge.Core.Models.Workflow;
using CanBusBridge.Payload;
using CanBusBridge.Transport.Abstractions;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Microsoft.Extensions.Logging;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connectors.CanBus;

/// <summary>
/// Base of the CAN executors. The parameterless constructor serves catalog scans; the engine's
/// instance gets the transport options AddCanBusConnector registered (CanBus:ForceSimulation).
/// </summary>
public abstract class CanBusExecutorBase : CapabilityExecutor
{
    protected CanBusExecutorBase(CanBusTransportOptions? hostOptions = null) => HostOptions = hostOptions;

    protected CanBusTransportOptions? HostOptions { get; }

    public override string ConnectorId => "canBus";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        try
        {
            var output = await RunAsync(node, device, ctx, ct).ConfigureAwait(false);
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, output);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or OverflowException or System.Text.Json.JsonException or CanBusException)
        {
            return FailUser(node, ex.Message, ex, LogLevel.Warning);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return FailUser(node, $"CAN {CapabilityId} failed. Check the interface and settings.", ex, LogLevel.Warning);
        }
    }

    protected abstract Task<object> RunAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct);

    protected static IReadOnlyDictionary<string, CanBusPayloadFieldSchema> RequireSchema(NodeInstance node, DeviceInstance device)
        => CanBusExecutorHelpers.GetJson<Dictionary<string, CanBusPayloadFieldSchema>>(node, device, "payloadSchema")
            ?? throw new ArgumentException("Setting 'payloadSchema' is required.");

    /// <summary>The object fields of the step input (upstream output or trigger payload), for encode/decode.</summary>
    protected Dictionary<string, object?> InputFields(NodeInstance node, ExecutionContext ctx)
    {
        var input = ResolveInput(node, ctx);
        if (input is null)
            return new Dictionary<string, object?>();
        var json = input as string ?? System.Text.Json.JsonSerializer.Serialize(input);
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
                return new Dictionary<string, object?>();
            return doc.RootElement.EnumerateObject().ToDictionary(
                p => p.Name,
                p => p.Value.ValueKind switch
                {
                    System.Text.Json.JsonValueKind.Number => (object?)p.Value.GetDouble(),
                    System.Text.Json.JsonValueKind.String => p.Value.GetString(),
                    System.Text.Json.JsonValueKind.True => true,
                    System.Text.Json.JsonValueKind.False => false,
                    System.Text.Json.JsonValueKind.Null => null,
                    _ => p.Value.Clone(),
                },
                StringComparer.OrdinalIgnoreCase);
        }
        catch (System.Text.Json.JsonException)
        {
            return new Dictionary<string, object?>();
        }
    }
}

public sealed class CanBusSendExecutor : CanBusExecutorBase
{
    public CanBusSendExecutor() { }
    public CanBusSendExecutor(CanBusTransportOptions hostOptions) : base(hostOptions) { }

    public override string CapabilityId => "send";

    protected override async Task<object> RunAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var request = new CanBusSendRequest
        {
            InterfaceName = CanBusExecutorHelpers.RequireString(node, device, "interface"),
            Id = CanBusExecutorHelpers.ParseCanId(CanBusExecutorHelpers.RequireString(node, device, "id")),
            DataHex = CanBusExecutorHelpers.GetString(node, device, "dataHex") ?? string.Empty,
            IsExtended = CanBusExecutorHelpers.GetBool(node, device, "isExtended", false),
            IsRemote = CanBusExecutorHelpers.GetBool(node, device, "isRemote", false),
            UseCanFd = CanBusExecutorHelpers.GetBool(node, device, "useCanFd", false),
        };

        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return new { ok = true, id = request.Id, dataHex = request.DataHex, dryRun = true };

        var components = CanBusExecutorHelpers.CreateComponents(node, device, HostOptions);
        var result = await components.Transport.SendAsync(request, ct).ConfigureAwait(false);
        return new
        {
            ok = result.IsSuccess,
            id = result.Message?.Id ?? request.Id,
            idHex = result.Message?.IdHex,
            dataHex = result.Message?.DataHex ?? request.DataHex,
            interfaceName = request.InterfaceName,
        };
    }
}

public sealed class CanBusReceiveExecutor : CanBusExecutorBase
{
    public CanBusReceiveExecutor() { }
    public CanBusReceiveExecutor(CanBusTransportOptions hostOptions) : base(hostOptions) { }

    public override string CapabilityId => "receive";

    protected override async Task<object> RunAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var request = new CanBusReceiveRequest
        {
            InterfaceName = CanBusExecutorHelpers.RequireString(node, device, "interface"),
            Timeout = TimeSpan.FromMilliseconds(CanBusExecutorHelpers.GetInt(node, device, "timeoutMs", 1000)),
            IdFilters = CanBusExecutorHelpers.GetIdFilters(node, device),
            AcceptExtendedIds = CanBusExecutorHelpers.GetBool(node, device, "acceptExtendedIds", true),
            AcceptRemoteFrames = CanBusExecutorHelpers.GetBool(node, device, "acceptRemoteFrames", false),
            UseCanFd = CanBusExecutorHelpers.GetBool(node, device, "useCanFd", false),
        };

        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return new { ok = false, id = 0u, dataHex = string.Empty, error = "dry run", dryRun = true };

        var components = CanBusExecutorHelpers.CreateComponents(node, device, HostOptions);
        var result = await components.Transport.ReceiveAsync(request, ct).ConfigureAwait(false);
        if (!result.IsSuccess || result.Message is null)
            return new { ok = false, id = 0u, dataHex = string.Empty, error = result.Error };

        var m = result.Message;
        return new
        {
            ok = true,
            id = m.Id,
            idHex = m.IdHex,
            dataHex = m.DataHex,
            length = m.Length,
            timestamp = m.Timestamp,
            isExtended = m.IsExtended,
            isRemote = m.IsRemote,
            interfaceName = m.InterfaceName,
            error = (string?)null,
        };
    }
}

/// <summary>Signal values come from the step input (fields named as in the schema), or from a "values" JSON setting.</summary>
public sealed class CanBusEncodeExecutor : CanBusExecutorBase
{
    public override string CapabilityId => "encode";

    protected override Task<object> RunAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var values = CanBusExecutorHelpers.GetJson<Dictionary<string, object>>(node, device, "values")
            ?.ToDictionary(kv => kv.Key, kv => (object?)kv.Value.ToString(), StringComparer.OrdinalIgnoreCase)
            ?? InputFields(node, ctx);
        var dataHex = new CanPayloadCodec().Encode(new CanBusEncodeRequest
        {
            Schema = RequireSchema(node, device),
            Values = values.Where(kv => kv.Value is not null).ToDictionary(kv => kv.Key, kv => kv.Value!, StringComparer.OrdinalIgnoreCase),
            PayloadLength = CanBusExecutorHelpers.GetInt(node, device, "payloadLength", 8),
        });
        return Task.FromResult<object>(new { dataHex });
    }
}

/// <summary>id and dataHex come from the settings or else from the step input (e.g. a receive step's output).</summary>
public sealed class CanBusDecodeExecutor : CanBusExecutorBase
{
    public override string CapabilityId => "decode";

    protected override Task<object> RunAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var input = InputFields(node, ctx);
        var dataHex = CanBusExecutorHelpers.GetString(node, device, "dataHex") ?? input.GetValueOrDefault("dataHex")?.ToString()
            ?? throw new ArgumentException("Setting 'dataHex' is required when the input carries no dataHex.");
        var rawId = CanBusExecutorHelpers.GetString(node, device, "id") ?? input.GetValueOrDefault("id")?.ToString() ?? "0";
        var values = new CanPayloadCodec().Decode(new CanBusDecodeRequest
        {
            Id = CanBusExecutorHelpers.ParseCanId(rawId),
            DataHex = dataHex,
            Schema = RequireSchema(node, device),
        });
        return Task.FromResult<object>(new { id = CanBusExecutorHelpers.ParseCanId(rawId), dataHex, values });
    }
}

public sealed class CanBusDiscoverInterfacesExecutor : CanBusExecutorBase
{
    public CanBusDiscoverInterfacesExecutor() { }
    public CanBusDiscoverInterfacesExecutor(CanBusTransportOptions hostOptions) : base(hostOptions) { }

    public override string CapabilityId => "discoverInterfaces";

    protected override Task<object> RunAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var components = CanBusExecutorHelpers.CreateComponents(node, device, HostOptions);
        var interfaces = components.Discovery.DiscoverInterfaces(new CanBusDiscoveryRequest
        {
            InterfaceNames = CanBusExecutorHelpers.GetJson<List<string>>(node, device, "interfaceNames"),
            PassiveListenDuration = TimeSpan.Zero,
            IncludeVirtualInterfaces = CanBusExecutorHelpers.GetBool(node, device, "includeVirtualInterfaces", true),
            IncludeDownInterfaces = CanBusExecutorHelpers.GetBool(node, device, "includeDownInterfaces", false),
        });
        return Task.FromResult<object>(new
        {
            count = interfaces.Count,
            interfaces = interfaces.Select(i => new { name = i.Name, isUp = i.IsUp, isVirtual = i.IsVirtual, supportsCanFd = i.SupportsCanFd, bitrate = i.Bitrate }).ToArray(),
        });
    }
}

public sealed class CanBusDiscoverDevicesExecutor : CanBusExecutorBase
{
    public CanBusDiscoverDevicesExecutor() { }
    public CanBusDiscoverDevicesExecutor(CanBusTransportOptions hostOptions) : base(hostOptions) { }

    public override string CapabilityId => "discoverDevices";

    protected override async Task<object> RunAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var request = new CanBusDiscoveryRequest
        {
            InterfaceNames = [CanBusExecutorHelpers.RequireString(node, device, "interface")],
            PassiveListenDuration = TimeSpan.FromMilliseconds(CanBusExecutorHelpers.GetInt(node, device, "passiveListenDurationMs", 5000)),
            IdFilters = CanBusExecutorHelpers.GetIdFilters(node, device),
        };
        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return new { count = 0, devices = Array.Empty<object>(), dryRun = true };

        var components = CanBusExecutorHelpers.CreateComponents(node, device, HostOptions);
        var devices = await components.Discovery.DiscoverDevicesAsync(request, ct).ConfigureAwait(false);
        return new
        {
            count = devices.Count,
            devices = devices.Select(d => new
            {
                interfaceName = d.InterfaceName,
                canId = d.CanId,
                canIdHex = d.CanIdHex,
                isExtended = d.IsExtended,
                messageCount = d.MessageCount,
                firstSeen = d.FirstSeen,
                lastSeen = d.LastSeen,
                lastDataHex = d.LastDataHex,
            }).ToArray(),
        };
    }
}

/// <summary>The messageReceived trigger node: passes the frame the trigger delivered on to the next steps.</summary>
public sealed class CanBusMessageReceivedExecutor : CapabilityExecutor
{
    public override string ConnectorId => "canBus";
    public override string CapabilityId => "messageReceived";

    public override Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var payload = ctx.TriggerPayload ?? new { Timestamp = DateTime.UtcNow, Source = "canBus" };
        return Task.FromResult(StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, payload));
    }
}
