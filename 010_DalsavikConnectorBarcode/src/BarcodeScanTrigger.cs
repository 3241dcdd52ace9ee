/*
 * Turns lines from a serial barcode scanner into an asynchronous stream of trigger events.
 * ListenAsync starts a background loop that opens the port, reads lines and writes one event per
 * non-blank line into an unbounded channel. The caller enumerates that channel. Port errors are
 * retried every two seconds. When the caller's token is cancelled or enumeration stops, the linked
 * token source is cancelled. That closes the port, ends the loop and completes the channel.
 */
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Triggers;
using System.IO.Ports;
using System.Threading.Channels;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;

namespace Dalsavik.Connector.Barcode;

/// <summary>
/// Watches a serial-connected barcode scanner.
/// Scanners typically send CR/LF-terminated ASCII strings when a barcode is presented.
/// payload: { barcode, scannedAt, port }
/// </summary>
public class BarcodeScanTrigger : ITrigger
{
    public string TypeId      => "BarcodeScanTrigger";
    public string Title       => "Barcode Scan";
    public string Icon        => "📟";
    public string Color       => "#10b981";
    public string Description => "Fires when a barcode is scanned on a serial-connected scanner.";

    public IEnumerable<SettingDefinition> Properties =>
    [
        new() { Name = "port",      Label = "Serial Port", Type = "text",   Required = true, Placeholder = "COM3 or /dev/ttyUSB0" },
        new() { Name = "baudRate",  Label = "Baud Rate",   Type = "number", DefaultValue = "9600"  },
        new() { Name = "delimiter", Label = "Line Delimiter", Type = "text", DefaultValue = "\\n"   },
    ];

    private static readonly Microsoft.Extensions.Logging.ILogger _log = Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;

    public async IAsyncEnumerable<TriggerEvent> ListenAsync(
        Dictionary<string, object?> config,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Without a port setting the trigger listens on COM3, and a non-numeric baud rate falls
        // back to 9600.
        var port = config.GetValueOrDefault("port")?.ToString() ?? "COM3";
        var baud = int.TryParse(config.GetValueOrDefault("baudRate")?.ToString(), out var bb) ? bb : 9600;
        var delimiter = config.GetValueOrDefault("delimiter")?.ToString(); // Reserved for line-ending config

        // The channel is unbounded, so the reader loop never waits on a slow consumer, and
        // TryWrite only fails once the channel is completed.
        var channel = Channel.CreateUnbounded<TriggerEvent>();
        // The source is linked so that both the caller's token and the finally block below can
        // stop the background loop.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _ = Task.Run(async () =>
        {
            // This outer loop reopens the port after any failure, so a disconnected scanner is
            // retried until cancellation.
            while (!cts.Token.IsCancellationRequested)
            {
                try
                {
                    // A ReadTimeout of -1 blocks indefinitely, so cancellation closes the port
                    // to end the pending read.
                    using var sp = new SerialPort(port, baud) { ReadTimeout = -1 };
                    // The registration is declared after sp, so it is disposed before the port it
                    // closes.
                    using var reg = cts.Token.Register(() => sp.Close());
                    sp.Open();
                    while (!cts.Token.IsCancellationRequested)
                    {
                        var line = sp.ReadLine();
                        // Whitespace-only lines raise no event, and other lines are trimmed, which
                        // also drops a trailing carriage return.
                        if (!string.IsNullOrWhiteSpace(line))
                            channel.Writer.TryWrite(new TriggerEvent
                            {
                                TriggerTypeId = TypeId,
                                Payload = new { barcode = line.Trim(), scannedAt = DateTime.UtcNow, port }
                            });
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    // _log is the null logger, so these messages are discarded.
                    Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_log, ex,
                        "[BarcodeScanTrigger] Serial port '{Port}' error — retrying in 2s.", port);
                    // When cancellation closes the port and the pending ReadLine throws, this
                    // delay sees the cancelled token, and its exception breaks the loop instead of
                    // retrying.
                    try { await Task.Delay(2000, cts.Token); } catch (OperationCanceledException) { break; }
                }
            }
            // Completing the writer lets the consumer's ReadAllAsync loop finish.
            channel.Writer.TryComplete();
        }, cts.Token);

        try
        {
            // Enumeration ends when the writer completes or the caller's token is cancelled. The
            // finally block cancels the linked source so the background loop also stops if the
            // consumer stops early.
            await foreach (var evt in channel.Reader.ReadAllAsync(cancellationToken))
                yield return evt;
        }
        finally { cts.Cancel(); }
    }
}
