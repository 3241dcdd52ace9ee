/*
 * Treats any incoming serial data as a sign of life. Start opens the configured port and
 * subscribes to its data event, and each event records the current UTC time without reading the
 * bytes. With no port configured, or after Dispose, Start does nothing and no heartbeat is ever
 * recorded. Dispose sets the flag Start checks, detaches the handler and closes the port.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Dalsavik.Core.Engine;
using System.IO.Ports;

namespace Dalsavik.Api.Engine.Heartbeat
{
    /// <summary>
    /// Opens a serial port and records the timestamp on every received byte (any data = alive).
    /// </summary>
    public sealed class SerialHeartbeatAdapter : HeartbeatAdapterBase, IDisposable
    {
        private readonly string _port;
        private readonly int _baud;
        private readonly int _intervalSeconds;
        private readonly ILogger<SerialHeartbeatAdapter> _log;
        private SerialPort? _serialPort;
        private bool _disposed;

        public override string DeviceInstanceId { get; }
        public override string ProtocolType => "Serial";
        public override int ExpectedIntervalSeconds => _intervalSeconds;

        public SerialHeartbeatAdapter(
            string deviceInstanceId,
            Dictionary<string, object> config,
            ILogger<SerialHeartbeatAdapter>? logger = null)
        {
            DeviceInstanceId = deviceInstanceId;
            _log = logger ?? NullLogger<SerialHeartbeatAdapter>.Instance;
            // Defaults to an empty string, which makes Start a no-op.
            _port = GetStr(config, "heartbeat:serial:port", string.Empty);
            _baud = GetInt(config, "heartbeat:serial:baudRate", 9600);
            // Defaults to 5 seconds when the key is missing or does not parse as an int.
            _intervalSeconds = GetInt(config, "heartbeat:intervalSeconds", 5);

            _log.LogDebug("[SerialAdapter] Initialized. Device={Id} Port={Port} Baud={Baud}", deviceInstanceId, _port, _baud);
        }

        public void Start()
        {
            if (string.IsNullOrWhiteSpace(_port) || _disposed) return;

            // The read timeout has no effect on the handler, which never reads from the port.
            _serialPort = new SerialPort(_port, _baud) { ReadTimeout = 500 };
            _serialPort.DataReceived += OnData;
            try { _serialPort.Open(); }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "[SerialAdapter] Cannot open port '{Port}' for device '{Id}': {Msg}",
                    _port, DeviceInstanceId, ex.Message);
                // Clearing the field after a failed open lets Dispose skip a port that never
                // opened.
                _serialPort.Dispose();
                _serialPort = null;
            }
        }

        /// <summary>
        /// One event may cover several received bytes, so this stores the time of the latest
        /// arrival, not a count.
        /// </summary>
        private void OnData(object? sender, SerialDataReceivedEventArgs e)
            => RecordHeartbeat(DateTime.UtcNow);

        public void Dispose()
        {
            _disposed = true;
            if (_serialPort is not null)
            {
                // Detached before closing so no event can record a heartbeat during teardown.
                _serialPort.DataReceived -= OnData;
                try { _serialPort.Close(); } catch (Exception ex) { _log.LogDebug(ex, "[SerialAdapter] Close failed during dispose for device {Id}.", DeviceInstanceId); }
                _serialPort.Dispose();
            }
        }

        /// <summary>
        /// The constructor always passes a non-null default, so the null-forgiving return holds for
        /// its calls.
        /// </summary>
        private static string GetStr(Dictionary<string, object> cfg, string key, string? def = null)
            => cfg.TryGetValue(key, out var v) && v is string s ? s : def!;

        private static int GetInt(Dictionary<string, object> cfg, string key, int def)
            => cfg.TryGetValue(key, out var v) && int.TryParse(v?.ToString(), out var i) ? i : def;
    }
}
