using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using FluentModbus;
using ModbusBridge.Core.Models;
using ModbusBridge.Core.Options;
using ModbusBridge.Core.Validation;

namespace ModbusBridge.Discovery.Bridges;

/// <summary>Finds Modbus TCP hosts and unit ids, and tests one connection.</summary>
public interface IModbusDiscoveryBridge
{
    Task<IReadOnlyList<ModbusHostDiscovered>> DiscoverHostsAsync(ModbusHostDiscoveryRequest request, CancellationToken cancellationToken);

    Task<IReadOnlyList<ModbusSlaveDiscovered>> DiscoverSlavesAsync(ModbusSlaveDiscoveryRequest request, CancellationToken cancellationToken);

    Task<ModbusConnectionTestResult> TestConnectionAsync(ModbusConnectionTestRequest request, CancellationToken cancellationToken);
}

/// <summary>
/// Probes with FC03 (read holding registers). Any reply counts as "responded", an exception reply
/// included (with its code), except the gateway codes 0x0A/0x0B, which say the unit is absent.
/// </summary>
public sealed class ModbusDiscoveryBridge : IModbusDiscoveryBridge
{
    private readonly ModbusBridgeOptions _options;

    public ModbusDiscoveryBridge(ModbusBridgeOptions options) => _options = options;

    public async Task<IReadOnlyList<ModbusHostDiscovered>> DiscoverHostsAsync(ModbusHostDiscoveryRequest request, CancellationToken cancellationToken)
    {
        var hosts = ModbusDiscoveryRequestValidator.ExpandHosts(request);
        var found = new ConcurrentBag<ModbusHostDiscovered>();
        // A MaxParallelProbes of zero or less still runs one probe at a time.
        await Parallel.ForEachAsync(hosts, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, request.MaxParallelProbes), CancellationToken = cancellationToken }, async (host, ct) =>
        {
            var sw = Stopwatch.StartNew();
            // This connect only shows the port is open. The connection is closed before the unit
            // scan, which opens its own connections.
            using (var tcp = new TcpClient())
            {
                try
                {
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // The linked source lets the timeout cancel the connect without cancelling the
                    // caller's token.
                    cts.CancelAfter(request.ConnectTimeout);
                    await tcp.ConnectAsync(host, request.Port, cts.Token).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is SocketException or OperationCanceledException && !ct.IsCancellationRequested)
                {
                    // Unreachable and timed-out hosts are dropped silently. Once the caller has
                    // cancelled, the error propagates instead.
                    return;
                }
            }

            int connectMs = (int)sw.ElapsedMilliseconds;
            IReadOnlyList<byte> units = Array.Empty<byte>();
            if (request.ProbeSlavesAfterHostFound)
            {
                // The unit scan takes its request timeout from the options and leaves
                // MaxParallelProbes at the slave request's default.
                var slaves = await DiscoverSlavesAsync(new ModbusSlaveDiscoveryRequest
                {
                    Host = host,
                    Port = request.Port,
                    UnitIdStart = request.SlaveScanStart,
                    UnitIdEnd = request.SlaveScanEnd,
                    ConnectTimeout = request.ConnectTimeout,
                    RequestTimeout = _options.RequestTimeout,
                }, ct).ConfigureAwait(false);
                units = slaves.Select(s => s.UnitId).ToArray();
            }

            found.Add(new ModbusHostDiscovered { Host = host, Port = request.Port, ConnectTimeMs = connectMs, RespondingUnitIds = units });
        }).ConfigureAwait(false);

        return found.OrderBy(h => h.Host, StringComparer.Ordinal).ToArray();
    }

    public async Task<IReadOnlyList<ModbusSlaveDiscovered>> DiscoverSlavesAsync(ModbusSlaveDiscoveryRequest request, CancellationToken cancellationToken)
    {
        ModbusDiscoveryRequestValidator.Validate(request);
        // The range is inclusive: start 1 and end 3 give a count of 3 and probe units 1, 2 and 3.
        var units = Enumerable.Range(request.UnitIdStart, request.UnitIdEnd - request.UnitIdStart + 1).Select(u => (byte)u);
        var found = new ConcurrentBag<ModbusSlaveDiscovered>();
        await Parallel.ForEachAsync(units, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, request.MaxParallelProbes), CancellationToken = cancellationToken }, async (unit, ct) =>
        {
            var result = await TestConnectionAsync(new ModbusConnectionTestRequest
            {
                Host = request.Host,
                Port = request.Port,
                UnitId = unit,
                ConnectTimeout = request.ConnectTimeout,
                RequestTimeout = request.RequestTimeout,
                ProbeRegisterAddress = request.ProbeRegisterAddress,
                ProbeRegisterCount = request.ProbeRegisterCount,
            }, ct).ConfigureAwait(false);
            // Only responding units are kept, and an exception reply counts as responding.
            if (result.Ok)
            {
                found.Add(new ModbusSlaveDiscovered
                {
                    Host = request.Host,
                    Port = request.Port,
                    UnitId = unit,
                    ResponseTimeMs = result.ResponseTimeMs,
                    IsExceptionResponse = result.IsExceptionResponse,
                    ExceptionCode = result.ExceptionCode,
                });
            }
        }).ConfigureAwait(false);

        return found.OrderBy(s => s.UnitId).ToArray();
    }

    public Task<ModbusConnectionTestResult> TestConnectionAsync(ModbusConnectionTestRequest request, CancellationToken cancellationToken)
    {
        // Validation runs before Task.Run, so an invalid request throws from this call rather than
        // inside the returned task.
        ModbusDiscoveryRequestValidator.Validate(request);
        // The Modbus client calls below are synchronous, so the probe runs on the thread pool.
        return Task.Run(async () =>
        {
            // ResponseTimeMs includes name resolution and connect time, not just the register
            // read.
            var sw = Stopwatch.StartNew();
            try
            {
                // A host name resolves to its first IPv4 address. If it has none, First throws and
                // the result is Ok=false.
                IPAddress address = IPAddress.TryParse(request.Host, out var ip)
                    ? ip
                    : (await Dns.GetHostAddressesAsync(request.Host, cancellationToken).ConfigureAwait(false))
                        .First(a => a.AddressFamily == AddressFamily.InterNetwork);
                // ReadTimeout holds the connect timeout while Connect runs and is then replaced by
                // the request timeout for the probe read.
                using var client = new ModbusTcpClient
                {
                    ReadTimeout = (int)request.ConnectTimeout.TotalMilliseconds,
                };
                client.Connect(new IPEndPoint(address, request.Port), ModbusEndianness.BigEndian);
                client.ReadTimeout = (int)request.RequestTimeout.TotalMilliseconds;
                // A requested count of 0 is raised to 1 register.
                client.ReadHoldingRegisters<ushort>(request.UnitId, request.ProbeRegisterAddress, Math.Max((ushort)1, request.ProbeRegisterCount));
                return new ModbusConnectionTestResult { Ok = true, ResponseTimeMs = (int)sw.ElapsedMilliseconds };
            }
            catch (ModbusException ex) when (ex.ExceptionCode is not (ModbusExceptionCode.GatewayPathUnavailable or ModbusExceptionCode.GatewayTargetDeviceFailedToRespond))
            {
                // Any exception reply except the two gateway codes means a device answered at this
                // unit id.
                return new ModbusConnectionTestResult
                {
                    Ok = true,
                    ResponseTimeMs = (int)sw.ElapsedMilliseconds,
                    IsExceptionResponse = true,
                    ExceptionCode = (byte)ex.ExceptionCode,
                    Error = ex.Message,
                };
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                // Gateway codes, connection and resolution failures, and timeouts end here with
                // Ok=false. Only the caller's own cancellation escapes.
                return new ModbusConnectionTestResult
                {
                    Ok = false,
                    ResponseTimeMs = (int)sw.ElapsedMilliseconds,
                    IsExceptionResponse = ex is ModbusException,
                    ExceptionCode = ex is ModbusException mex ? (byte)mex.ExceptionCode : null,
                    Error = ex.Message,
                };
            }
        }, cancellationToken);
    }
}
