using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Discovery;

namespace Dalsavik.Connector.Discovery;

/// <summary>
/// Finds raw-socket printers: TCP connect to printer.port (9100) on each host of printer.subnet
/// (or the HTTP subnet), then a PJL "INFO ID" request names the model when the printer answers.
/// </summary>
public sealed class PrinterDiscoveryProbe : IDiscoveryProbe, IDiscoveryProbeMetadata
{
    private readonly ILogger<PrinterDiscoveryProbe> _log;

    public PrinterDiscoveryProbe(ILogger<PrinterDiscoveryProbe> log) => _log = log;

    public string Protocol => "printer";
    public string DisplayName => "Printers (raw 9100)";
    public string Icon => "🖨️";
    public string BadgeColor => "bg-slate-100 text-slate-700";

    public IReadOnlyList<DiscoveryOptionDescriptor> SupportedOptions => new[]
    {
        new DiscoveryOptionDescriptor { Key = "printer.subnet", Label = "Subnet (CIDR /24)", Type = "text", Placeholder = "192.168.1.0/24" },
        new DiscoveryOptionDescriptor { Key = "printer.port", Label = "Raw port", Type = "number", Default = "9100" },
    };

    public async Task ProbeAsync(DiscoveryOptions options, Action<DiscoveredDevice> onFound, CancellationToken ct)
    {
        // Without a resolvable subnet there are no hosts, and the probe returns at once.
        var hosts = DiscoverySubnetHelper.ExpandHosts(DiscoverySubnetHelper.ResolveSubnet(options, "printer.subnet") ?? string.Empty).ToArray();
        if (hosts.Length == 0)
            return;
        int port = int.TryParse(options.ExtraOptions.GetValueOrDefault("printer.port"), out var p) ? p : 9100;

        int found = 0;
        // At most 32 hosts are probed at a time. Each probe is capped at 1 s, so 254 hosts take
        // about 8 rounds, roughly 8 s.
        await Parallel.ForEachAsync(hosts, new ParallelOptions { MaxDegreeOfParallelism = 32, CancellationToken = ct }, async (host, token) =>
        {
            var model = await ProbeHostAsync(host, port, token).ConfigureAwait(false);
            // Null means the port is closed. An empty model still counts as a printer.
            if (model is null)
                return;
            // The body runs on several threads at once, so the count uses Interlocked and onFound
            // may be called concurrently.
            Interlocked.Increment(ref found);
            onFound(new DiscoveredDevice
            {
                DiscoveryKey = $"printer:{host}:{port}",
                Protocol = "printer",
                Address = $"{host}:{port}",
                FriendlyName = model.Length > 0 ? model : $"Printer @ {host}",
                Metadata = new Dictionary<string, string>
                {
                    ["port"] = port.ToString(),
                    ["printerSubType"] = "Network",
                    ["model"] = model,
                },
            });
        }).ConfigureAwait(false);

        _log.LogInformation("[PrinterProbe] Found {Count} printer(s).", found);
    }

    /// <summary>Null when the port is closed; the PJL model name, or empty when the printer stays silent.</summary>
    private static async Task<string?> ProbeHostAsync(string host, int port, CancellationToken ct)
    {
        using var tcp = new TcpClient();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One second covers connect, write and read together.
        cts.CancelAfter(TimeSpan.FromSeconds(1));
        try
        {
            await tcp.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
            var stream = tcp.GetStream();
            // The PJL command is wrapped in the universal exit language sequence, before and
            // after.
            await stream.WriteAsync(Encoding.ASCII.GetBytes("\u001B%-12345X@PJL INFO ID\r\n\u001B%-12345X"), cts.Token).ConfigureAwait(false);
            var buffer = new byte[512];
            // A single read of up to 512 bytes. A reply split over several packets is parsed from
            // the first part only.
            int n = await stream.ReadAsync(buffer, cts.Token).ConfigureAwait(false);
            var lines = Encoding.ASCII.GetString(buffer, 0, n).Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            // Reply: "@PJL INFO ID" then the quoted model on the next line.
            return lines.SkipWhile(l => l.StartsWith("@PJL", StringComparison.OrdinalIgnoreCase)).FirstOrDefault()?.Trim('"', '\f', '\u001B') ?? string.Empty;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // A timeout after connecting means an open but silent port, so the result is an empty
            // model. A timeout while connecting gives null. Caller cancellation is not caught here
            // and propagates.
            return tcp.Connected ? string.Empty : null;
        }
        catch (Exception ex) when (ex is SocketException or IOException)
        {
            // Refused or reset connections count as no printer at that address.
            return null;
        }
    }
}
