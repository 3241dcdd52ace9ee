using System.Collections.Concurrent;
using System.Text.Json;

namespace Dalsavik.Api.Services.ZWave;

public sealed record ZWaveTechnicalInfo(string? Version, int? NodeCount);

public sealed record ZWaveDiagnosticsResult(string HubState, bool InclusionActive, ZWaveTechnicalInfo? Technical);

/// <summary>
/// Z-Wave hub status through the Z-Wave JS UI REST API (the same <c>/api/*</c> routes the Z-Wave
/// connector uses): reachable when <c>GET /api/nodes</c> answers; the version comes from the
/// <c>version</c> field of <c>GET /api/settings</c> when the hub gives one.
/// </summary>
public sealed class ZWaveDiagnosticsService
{
    private readonly ILogger<ZWaveDiagnosticsService> _log;
    // Inclusion started through this service, per hub base URL.
    private readonly ConcurrentDictionary<string, bool> _inclusionActive = new(StringComparer.OrdinalIgnoreCase);

    public ZWaveDiagnosticsService(ILogger<ZWaveDiagnosticsService> logger) => _log = logger;

    public async Task<ZWaveDiagnosticsResult> GetDiagnosticsAsync(string baseUrl, CancellationToken ct)
    {
        // Each request gets its own 4-second timeout. A silent hub surfaces as
        // TaskCanceledException and is reported as unreachable.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
        int nodeCount;
        try
        {
            using var resp = await http.GetAsync(baseUrl.TrimEnd('/') + "/api/nodes", ct);
            if (!resp.IsSuccessStatusCode)
                return new ZWaveDiagnosticsResult("unreachable", false, null);
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            // A body that is not an array counts as 0 nodes, but the hub still counts as
            // reachable.
            nodeCount = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.GetArrayLength() : 0;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            _log.LogDebug(ex, "[ZWave] Hub at {Url} not reachable.", baseUrl);
            return new ZWaveDiagnosticsResult("unreachable", false, null);
        }

        // The version is best-effort. Any failure here leaves it null while the state stays
        // "ready".
        string? version = null;
        try
        {
            using var resp = await http.GetAsync(baseUrl.TrimEnd('/') + "/api/settings", ct);
            if (resp.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
                if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                    doc.RootElement.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String)
                    version = v.GetString();
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            _log.LogDebug(ex, "[ZWave] No version from {Url}.", baseUrl);
        }

        // The inclusion flag only reflects starts made through this service. It stays true until a
        // later start attempt fails.
        return new ZWaveDiagnosticsResult("ready", _inclusionActive.GetValueOrDefault(baseUrl.TrimEnd('/')), new ZWaveTechnicalInfo(version, nodeCount));
    }

    /// <summary>Asks the hub to start inclusion (<c>POST /api/controller/inclusion</c>).</summary>
    public async Task<ZWaveDiagnosticsResult> StartInclusionAsync(string baseUrl, CancellationToken ct)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
        try
        {
            using var resp = await http.PostAsync(baseUrl.TrimEnd('/') + "/api/controller/inclusion", null, ct);
            // Stored under the trimmed URL to match the lookup in GetDiagnosticsAsync. A
            // non-success status resets it to false.
            _inclusionActive[baseUrl.TrimEnd('/')] = resp.IsSuccessStatusCode;
            return new ZWaveDiagnosticsResult(resp.IsSuccessStatusCode ? "ready" : "error", resp.IsSuccessStatusCode, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            _log.LogDebug(ex, "[ZWave] Start inclusion at {Url} failed.", baseUrl);
            // On a network error the stored inclusion flag is left unchanged.
            return new ZWaveDiagnosticsResult("unreachable", false, null);
        }
    }
}
