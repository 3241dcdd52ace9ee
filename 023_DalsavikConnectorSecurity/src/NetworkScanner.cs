using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Security;

/// <summary>
/// TCP connect scan of an IPv4 subnet: a host counts as alive when any probed port answers (open
/// or refused); open ports are kept with the first line the service sends, if any.
/// </summary>
public sealed class NetworkScanner
{
    /// <summary>Common IoT/admin service ports probed when no custom list is given.</summary>
    public static readonly int[] DefaultPorts = [21, 22, 23, 25, 80, 443, 445, 502, 554, 1883, 3389, 5900, 6379, 8080, 8443, 8883, 9100];

    private readonly ILogger _log;

    public NetworkScanner(ILogger<NetworkScanner>? log = null) => _log = (ILogger?)log ?? NullLogger.Instance;

    public async Task<VulnerabilityDatabase.ScanReport> ScanAsync(string subnet, IReadOnlyList<int> ports, int timeoutMs, CancellationToken ct)
    {
        var cidr = string.IsNullOrWhiteSpace(subnet) || subnet.Equals("auto", StringComparison.OrdinalIgnoreCase) ? DetectLocalSubnet() : subnet.Trim();
        var addresses = Expand(cidr);
        var report = new VulnerabilityDatabase.ScanReport { Subnet = cidr, HostsScanned = addresses.Count };
        using var gate = new SemaphoreSlim(64);

        var results = await Task.WhenAll(addresses.Select(async ip =>
        {
            var host = new VulnerabilityDatabase.HostResult { Ip = ip.ToString() };
            var answered = false;
            foreach (var port in ports)
            {
                await gate.WaitAsync(ct);
                try
                {
                    var (state, banner) = await ProbeAsync(ip, port, timeoutMs, ct);
                    answered |= state != PortState.Silent;
                    if (state != PortState.Open) continue;
                    host.OpenPorts.Add(port);
                    host.Services[port] = banner ?? "unknown";
                }
                finally { gate.Release(); }
            }
            return answered ? host : null;
        }));

        report.Hosts = results.Where(h => h is not null).Select(h => h!).ToList();
        report.HostsAlive = report.Hosts.Count;
        report.Findings = report.Hosts.SelectMany(VulnerabilityDatabase.Evaluate).ToList();
        report.Score = VulnerabilityDatabase.CalculateScore(report.Findings);
        _log.LogInformation("[NetworkScanner] {Subnet}: {Alive}/{Total} hosts alive, {Findings} findings.", cidr, report.HostsAlive, report.HostsScanned, report.Findings.Count);
        return report;
    }

    private enum PortState { Open, Refused, Silent }

    private static async Task<(PortState, string?)> ProbeAsync(IPAddress ip, int port, int timeoutMs, CancellationToken ct)
    {
        using var client = new TcpClient();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(timeoutMs);
        try { await client.ConnectAsync(ip, port, timeout.Token); }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionRefused) { return (PortState.Refused, null); }
        catch (Exception) when (!ct.IsCancellationRequested) { return (PortState.Silent, null); }

        // Services such as SSH, FTP and SMTP greet first; read that line briefly.
        try
        {
            using var read = CancellationTokenSource.CreateLinkedTokenSource(ct);
            read.CancelAfter(Math.Min(timeoutMs, 500));
            var buf = new byte[256];
            var n = await client.GetStream().ReadAsync(buf, read.Token);
            var text = Encoding.ASCII.GetString(buf, 0, n).Split('\n')[0].Trim();
            return (PortState.Open, text.Length > 0 ? text : null);
        }
        catch (Exception) when (!ct.IsCancellationRequested) { return (PortState.Open, null); }
    }

    /// <summary>The /24 of the first up, non-loopback IPv4 interface, else 127.0.0.1/32.</summary>
    private static string DetectLocalSubnet()
    {
        var addr = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(u => u.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
        if (addr is null) return "127.0.0.1/32";
        var b = addr.GetAddressBytes();
        return $"{b[0]}.{b[1]}.{b[2]}.0/24";
    }

    /// <summary>Host addresses of an IPv4 CIDR block (/16 to /32); a bare address means /32.</summary>
    private static List<IPAddress> Expand(string cidr)
    {
        var parts = cidr.Split('/');
        var prefix = parts.Length > 1 ? int.Parse(parts[1]) : 32;
        if (prefix is < 16 or > 32) throw new ArgumentException($"Subnet '{cidr}' must be between /16 and /32.");
        var b = IPAddress.Parse(parts[0]).GetAddressBytes();
        var start = ((uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3]) & (prefix == 32 ? uint.MaxValue : ~(uint.MaxValue >> prefix));
        var count = 1u << (32 - prefix);
        // Network and broadcast addresses are skipped for blocks larger than /31.
        var (first, last) = count > 2 ? (start + 1, start + count - 2) : (start, start + count - 1);
        var list = new List<IPAddress>();
        for (var a = first; a <= last; a++)
            list.Add(new IPAddress(new[] { (byte)(a >> 24), (byte)(a >> 16), (byte)(a >> 8), (byte)a }));
        return list;
    }
}

/// <summary>securityAudit.networkScan: runs <see cref="NetworkScanner"/> and returns the hosts for vulnCheck.</summary>
public sealed class NetworkScanExecutor : CapabilityExecutor
{
    private readonly NetworkScanner _scanner;

    // The Api registers NetworkScanner; where no program does, the executor makes its own.
    public NetworkScanExecutor(NetworkScanner? scanner = null) => _scanner = scanner ?? new NetworkScanner();

    public override string ConnectorId => "securityAudit";
    public override string CapabilityId => "networkScan";

    public override async Task<StepOutcome> ExecuteAsync(NodeInstance node, DeviceInstance device, ExecutionContext ctx, CancellationToken ct)
    {
        var subnet = node.Settings.GetValueOrDefault("subnet")?.ToString() ?? "auto";
        var timeoutMs = int.TryParse(node.Settings.GetValueOrDefault("portTimeoutMs")?.ToString(), out var t) && t > 0 ? t : 1500;
        var custom = node.Settings.GetValueOrDefault("customPorts")?.ToString();
        int[] ports;
        try
        {
            ports = string.IsNullOrWhiteSpace(custom) ? NetworkScanner.DefaultPorts
                : custom.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(int.Parse).ToArray();
        }
        catch (FormatException)
        {
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, "Custom ports must be a comma-separated list of numbers.");
        }

        if (ctx.ExecutionMode == ExecutionMode.DryRun)
            return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label,
                new { ok = true, subnet, hostsScanned = 0, hostsAlive = 0, hosts = Array.Empty<object>(), findingsCount = 0, error = (string?)null, dryRun = true });

        VulnerabilityDatabase.ScanReport report;
        try { report = await _scanner.ScanAsync(subnet, ports, timeoutMs, ct); }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            return StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, $"Invalid subnet '{subnet}'. Use CIDR notation such as 192.168.1.0/24.");
        }

        return StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, new
        {
            ok = true,
            subnet = report.Subnet,
            hostsScanned = report.HostsScanned,
            hostsAlive = report.HostsAlive,
            hosts = report.Hosts.Select(h => new { ip = h.Ip, hostname = h.Hostname, vendor = h.Vendor, macAddress = h.MacAddress,
                openPorts = h.OpenPorts, services = h.Services, deviceInstanceId = h.DeviceInstanceId }),
            findingsCount = report.Findings.Count,
            error = (string?)null,
        });
    }
}
