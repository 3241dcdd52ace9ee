/*
 * Starts and stops a public tunnel to the local backend, choosing how by the Tunnel:Provider
 * setting. For "cloudflare" it launches the cloudflared executable and reads its output until a
 * trycloudflare.com address appears or 15 seconds pass, then keeps the process and the address.
 * For "manual" it only records a configured URL. Stop kills any running process tree and clears
 * all state; Dispose and the failure paths both call it.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Dalsavik.Api.Services;

/// <summary>
/// Manages a reverse tunnel (currently Cloudflare quick-tunnel) that exposes
/// the Studio backend to the public internet.
/// </summary>
public sealed class TunnelService : IDisposable
{
    /// <summary>
    /// Group 1 captures the whole https address, whose subdomain allows lower-case letters, digits
    /// and hyphens.
    /// </summary>
    private static readonly Regex CloudflareUrlRegex = new(
        @"(https://[a-z0-9\-]+\.trycloudflare\.com)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly IConfiguration _config;
    private readonly ILogger<TunnelService> _logger;

    private Process? _tunnelProcess;
    private string? _publicUrl;

    public TunnelService(IConfiguration config, ILogger<TunnelService> logger)
    {
        _config = config;
        _logger = logger;
    }

    /// <summary>
    /// True only while a launched process is still running and an address has been found.
    /// </summary>
    public bool IsActive => _tunnelProcess is not null && !_tunnelProcess.HasExited && _publicUrl is not null;
    public string? PublicUrl => _publicUrl;
    public string Provider => _config["Tunnel:Provider"] ?? "cloudflare";
    public DateTime? StartedAt { get; private set; }

    public async Task<string?> StartAsync()
    {
        var provider = _config["Tunnel:Provider"] ?? "cloudflare";

        // Provider names match exactly and case-sensitively; any other value returns null without
        // logging or starting anything.
        return provider switch
        {
            "cloudflare" => await StartCloudflareAsync(),
            "manual" => StartManual(),
            _ => null,
        };
    }

    public void Stop()
    {
        // Killing with entireProcessTree also ends any child processes of the tunnel; a kill
        // failure is logged, and the state is cleared either way.
        if (_tunnelProcess is not null && !_tunnelProcess.HasExited)
        {
            try { _tunnelProcess.Kill(entireProcessTree: true); }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to kill tunnel process"); }
        }

        _tunnelProcess = null;
        _publicUrl = null;
        StartedAt = null;
        _logger.LogInformation("Tunnel stopped");
    }

    private async Task<string?> StartCloudflareAsync()
    {
        var binary = _config["Tunnel:CloudflaredPath"] ?? "cloudflared";
        var port = _config["Tunnel:LocalPort"] ?? "5000";
        var localUrl = $"http://localhost:{port}";

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = binary,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // ArgumentList passes each argument as its own item, so the URL is neither split nor
            // quoted.
            psi.ArgumentList.Add("tunnel");
            psi.ArgumentList.Add("--url");
            psi.ArgumentList.Add(localUrl);
            psi.ArgumentList.Add("--no-autoupdate");

            _tunnelProcess = Process.Start(psi);
            if (_tunnelProcess is null)
            {
                _logger.LogError("Failed to start cloudflared process");
                return null;
            }

            // A null result means no address line arrived within 15 seconds, and Stop then kills
            // the still-running process.
            var url = await WaitForTunnelUrlAsync(_tunnelProcess, TimeSpan.FromSeconds(15));
            if (url is null)
            {
                Stop();
                _logger.LogError("Timed out waiting for cloudflared to provide a URL");
                return null;
            }

            _publicUrl = url;
            StartedAt = DateTime.UtcNow;
            _logger.LogInformation("Cloudflare tunnel active: {Url}", url);
            return url;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start Cloudflare tunnel");
            Stop();
            return null;
        }
    }

    private string? StartManual()
    {
        var manualUrl = _config["Tunnel:ManualUrl"];
        if (string.IsNullOrWhiteSpace(manualUrl))
        {
            _logger.LogError("Tunnel:ManualUrl not configured for manual provider");
            return null;
        }

        // All trailing slashes are stripped, so "host/path//" is stored as "host/path".
        _publicUrl = manualUrl.TrimEnd('/');
        StartedAt = DateTime.UtcNow;
        _logger.LogInformation("Manual tunnel configured: {Url}", _publicUrl);
        return _publicUrl;
    }

    private static async Task<string?> WaitForTunnelUrlAsync(Process process, TimeSpan timeout)
    {
        var cts = new CancellationTokenSource(timeout);
        var tcs = new TaskCompletionSource<string?>();

        // Both stderr and stdout are scanned line by line; because TrySetResult is used, only the
        // first match, or else the timeout, sets the result.
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            var match = CloudflareUrlRegex.Match(e.Data);
            if (match.Success) tcs.TrySetResult(match.Groups[1].Value);
        };

        process.BeginErrorReadLine();
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            var match = CloudflareUrlRegex.Match(e.Data);
            if (match.Success) tcs.TrySetResult(match.Groups[1].Value);
        };

        process.BeginOutputReadLine();

        // If the timeout elapses first, the result becomes null; a process that exits without
        // printing an address is reported only once the full timeout has passed.
        cts.Token.Register(() => tcs.TrySetResult(null));

        return await tcs.Task;
    }

    public void Dispose()
    {
        Stop();
        GC.SuppressFinalize(this);
    }
}
