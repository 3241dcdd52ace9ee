using System.Diagnostics;
using System.Net;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using MQTTnet.Server;
using Dalsavik.Core.Engine;

namespace Dalsavik.Api.Services.Zigbee;

/// <summary>State of the managed Zigbee2MQTT child process.</summary>
public enum Zigbee2MqttStatus { Stopped, Starting, Running, RunningExternal, Failed }

/// <summary>
/// Studio's embedded MQTT broker (MQTTnet.Server) on <c>Zigbee2Mqtt:MqttBindAddress</c>:<c>MqttPort</c>.
/// As a hosted service it listens at boot only when <c>StartEmbeddedBrokerAtStartup</c> and
/// <c>AutoStart</c> are both set; otherwise it starts on demand (<see cref="StartAsync"/>).
/// </summary>
public sealed class EmbeddedMqttBrokerService : IHostedService, IAsyncDisposable
{
    private readonly ILogger<EmbeddedMqttBrokerService> _log;
    private readonly Zigbee2MqttOptions _options;
    /// <summary>
    /// Start and stop are serialised so two callers can never both create a server on the same
    /// port.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private MqttServer? _server;

    public EmbeddedMqttBrokerService(ILogger<EmbeddedMqttBrokerService> log, IOptions<Zigbee2MqttOptions> options)
    {
        _log = log;
        _options = options.Value;
    }

    public bool IsRunning => _server?.IsStarted == true;
    public string? StartupError { get; private set; }

    /// <summary>
    /// Listening at boot needs both flags. Otherwise the broker starts only when StartAsync is
    /// called.
    /// </summary>
    Task IHostedService.StartAsync(CancellationToken ct) =>
        _options.StartEmbeddedBrokerAtStartup && _options.AutoStart ? StartWithRetryAsync(ct) : Task.CompletedTask;

    Task IHostedService.StopAsync(CancellationToken ct) => StopAsync();

    public async Task StartAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Checked under the gate, so a second caller finds the broker already listening and
            // returns.
            if (IsRunning) return;
            // An unparseable bind address falls back to loopback, which only this machine can
            // reach.
            var bind = IPAddress.TryParse(_options.MqttBindAddress, out var ip) ? ip : IPAddress.Loopback;
            var options = new MqttServerOptionsBuilder()
                .WithDefaultEndpoint()
                .WithDefaultEndpointBoundIPAddress(bind)
                .WithDefaultEndpointPort(_options.MqttPort)
                .Build();
            var server = new MqttServerFactory().CreateMqttServer(options);
            try
            {
                // A failed start disposes the server and never throws. IsRunning stays false and
                // StartupError holds the message.
                await server.StartAsync();
            }
            catch (Exception ex)
            {
                server.Dispose();
                StartupError = ex.Message;
                _log.LogWarning(ex, "[MqttBroker] Could not listen on {Bind}:{Port}.", bind, _options.MqttPort);
                return;
            }
            // Stored only after a successful start, so IsRunning never reports a half-started
            // server.
            _server = server;
            StartupError = null;
            _log.LogInformation("[MqttBroker] Embedded broker listening on {Bind}:{Port}.", bind, _options.MqttPort);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Three attempts, one second apart (the port may still be held by a previous run).</summary>
    public async Task StartWithRetryAsync(CancellationToken ct = default)
    {
        // The loop stops as soon as the broker runs. Three failures cost about 2 s of delay plus
        // the attempts. Cancellation throws out of the wait.
        for (var attempt = 1; attempt <= 3 && !IsRunning; attempt++)
        {
            await StartAsync(ct);
            if (!IsRunning && attempt < 3) await Task.Delay(TimeSpan.FromSeconds(1), ct);
        }
    }

    public async Task StopAsync()
    {
        // No token here, so a stop always waits for the gate and completes.
        await _gate.WaitAsync();
        try
        {
            // Stopping a broker that never started does nothing.
            if (_server is null) return;
            await _server.StopAsync();
            _server.Dispose();
            _server = null;
        }
        finally { _gate.Release(); }
    }

    public async ValueTask DisposeAsync() => await StopAsync();
}

/// <summary>
/// Supervises the Zigbee2MQTT child: <c>node &lt;Path&gt;</c> (index.js inside a directory Path) with
/// <c>ZIGBEE2MQTT_DATA=DataPath</c>. A frontend already answering on <c>FrontendPort</c> counts
/// as an external Zigbee2MQTT and is not started again.
/// </summary>
public sealed class Zigbee2MqttProcessManager
{
    private readonly ILogger<Zigbee2MqttProcessManager> _log;
    private readonly Zigbee2MqttOptions _options;
    private readonly object _lock = new();
    private Process? _process;

    public Zigbee2MqttProcessManager(ILogger<Zigbee2MqttProcessManager> log, IOptions<Zigbee2MqttOptions> options)
    {
        _log = log;
        _options = options.Value;
    }

    public Zigbee2MqttStatus Status { get; private set; } = Zigbee2MqttStatus.Stopped;
    /// <summary>
    /// Null once the child has exited, even though _process still holds it.
    /// </summary>
    public int? ProcessId => _process is { HasExited: false } p ? p.Id : null;
    public DateTime? StartedAt { get; private set; }
    public string? LastError { get; private set; }
    /// <summary>Set when something asked for the hub; the watchdog restarts it while set.</summary>
    public bool DesiredRunning { get; private set; }

    /// <summary>
    /// Only sets the flag. The watchdog starts the hub on its next pass once the broker is running.
    /// </summary>
    public void MarkDesiredRunning() => DesiredRunning = true;

    public async Task<bool> StartAsync(CancellationToken ct)
    {
        // Set before any check, so the watchdog keeps retrying even when this start fails.
        DesiredRunning = true;
        // Running or Starting with a live process returns true without spawning a second child.
        if (Status is Zigbee2MqttStatus.Running or Zigbee2MqttStatus.Starting && ProcessId is not null) return true;
        // A local frontend already answering counts as an external instance. Nothing is spawned,
        // and the watchdog leaves RunningExternal alone.
        if (await FrontendAnswersAsync(ct))
        {
            Status = Zigbee2MqttStatus.RunningExternal;
            return true;
        }

        var script = _options.Path;
        // A directory Path means its index.js.
        if (Directory.Exists(script)) script = System.IO.Path.Combine(script, "index.js");
        if (string.IsNullOrWhiteSpace(script) || !File.Exists(script))
        {
            Status = Zigbee2MqttStatus.Failed;
            LastError = $"Zigbee2MQTT not found at '{_options.Path}' (set Zigbee2Mqtt:Path).";
            _log.LogWarning("[Z2M] {Error}", LastError);
            return false;
        }

        // The script path is quoted so a path with spaces stays one argument. Without NodePath,
        // "node" is resolved from PATH.
        var psi = new ProcessStartInfo(string.IsNullOrWhiteSpace(_options.NodePath) ? "node" : _options.NodePath, $"\"{script}\"")
        {
            WorkingDirectory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(script))!,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // Without DataPath the child inherits whatever ZIGBEE2MQTT_DATA the parent has. With it,
        // the directory is created first.
        if (!string.IsNullOrWhiteSpace(_options.DataPath))
        {
            Directory.CreateDirectory(_options.DataPath);
            psi.Environment["ZIGBEE2MQTT_DATA"] = _options.DataPath;
        }

        lock (_lock)
        {
            try
            {
                Status = Zigbee2MqttStatus.Starting;
                _process = Process.Start(psi) ?? throw new InvalidOperationException("Process.Start returned null.");
                // Both redirected streams are drained line by line into the debug log. Handlers
                // are attached before the reads begin.
                _process.OutputDataReceived += (_, e) => { if (e.Data is not null) _log.LogDebug("[Z2M] {Line}", e.Data); };
                _process.ErrorDataReceived += (_, e) => { if (e.Data is not null) _log.LogDebug("[Z2M] {Line}", e.Data); };
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();
                StartedAt = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                Status = Zigbee2MqttStatus.Failed;
                LastError = ex.Message;
                _log.LogWarning(ex, "[Z2M] Could not start Zigbee2MQTT.");
                return false;
            }
        }

        // A child that dies within two seconds (bad config, no dongle) is reported as failed.
        await Task.Delay(TimeSpan.FromSeconds(2), ct);
        // Checked after the two-second wait, so only a child still alive then counts as Running.
        if (_process.HasExited)
        {
            Status = Zigbee2MqttStatus.Failed;
            LastError = $"Zigbee2MQTT exited with code {_process.ExitCode}.";
            return false;
        }
        Status = Zigbee2MqttStatus.Running;
        LastError = null;
        return true;
    }

    public async Task StopAsync()
    {
        DesiredRunning = false;
        var p = _process;
        // A child that already exited, or none at all, is only reset to Stopped.
        if (p is { HasExited: false })
        {
            // Kills the whole tree so processes spawned by node go too.
            p.Kill(entireProcessTree: true);
            await p.WaitForExitAsync();
        }
        _process = null;
        Status = Zigbee2MqttStatus.Stopped;
    }

    private async Task<bool> FrontendAnswersAsync(CancellationToken ct)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            using var resp = await http.GetAsync($"http://127.0.0.1:{_options.FrontendPort}/", ct);
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }
}

/// <summary>
/// Every 30 s restarts the broker while <c>Features.MqttBroker.DesiredRunning</c> is set, and
/// Zigbee2MQTT while its process manager is marked desired.
/// </summary>
public sealed class MqttBrokerWatchdogService : BackgroundService
{
    private readonly EmbeddedMqttBrokerService _broker;
    private readonly Zigbee2MqttProcessManager _z2m;
    private readonly IStudioFeatureService _features;
    private readonly ILogger<MqttBrokerWatchdogService> _log;

    public MqttBrokerWatchdogService(EmbeddedMqttBrokerService broker, Zigbee2MqttProcessManager z2m,
        IStudioFeatureService features, ILogger<MqttBrokerWatchdogService> log)
    {
        _broker = broker;
        _z2m = z2m;
        _features = features;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The delay comes first, so the first check runs 30 s after startup.
                await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
                if (!_broker.IsRunning && await _features.IsEnabledAsync("Features.MqttBroker.DesiredRunning", stoppingToken))
                    await _broker.StartWithRetryAsync(stoppingToken);
                // Zigbee2MQTT is restarted only when the broker is running and the status is
                // Stopped or Failed. Starting and RunningExternal are left alone.
                if (_z2m.DesiredRunning && _broker.IsRunning &&
                    _z2m.Status is Zigbee2MqttStatus.Stopped or Zigbee2MqttStatus.Failed)
                    await _z2m.StartAsync(stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                // Any other failure is logged, and the loop tries again on the next pass.
                _log.LogWarning(ex, "[MqttWatchdog] Restart attempt failed.");
            }
        }
    }
}
