/*
 * Relays a release check to a landing service and returns its version manifest JSON unchanged.
 * GetLatest builds the upstream URL from ResolveLandingUrl plus an optional escaped platform
 * query. TryParseJson only validates the reply before it is passed through. Every failure, whether
 * an error status, an empty or non-JSON body, a timeout or any other exception, is logged at debug
 * level and reported to the caller as 404.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Dalsavik.Api.Controllers;

[ApiController]
[Route("api/version")]
public class VersionController : ControllerBase
{
    private readonly IConfiguration         _config;
    private readonly IHttpClientFactory     _httpFactory;
    private readonly ILogger<VersionController> _logger;

    public VersionController(IConfiguration config, IHttpClientFactory httpFactory, ILogger<VersionController> logger)
    {
        _config      = config;
        _httpFactory = httpFactory;
        _logger      = logger;
    }

    // Examples:
    // - GET /api/version/latest
    // - GET /api/version/latest?platform=cloud
    [HttpGet("latest")]
    public async Task<IActionResult> GetLatest([FromQuery] string? platform = null)
    {
        var landingUrl = ResolveLandingUrl();
        // The platform value is escaped, so a value of a b is sent as ?platform=a%20b. A blank or
        // whitespace value sends no query at all.
        var query      = string.IsNullOrWhiteSpace(platform) ? "" : $"?platform={Uri.EscapeDataString(platform)}";
        var client     = _httpFactory.CreateClient();
        // With an 8 second limit, a slow upstream surfaces as a TaskCanceledException, which is
        // caught below.
        client.Timeout = TimeSpan.FromSeconds(8);

        try
        {
            using var response = await client.GetAsync($"{landingUrl}/api/version/latest{query}");
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogDebug("[Version] Upstream returned {StatusCode}.", (int)response.StatusCode);
                return NotFound();
            }

            var body = await response.Content.ReadAsStringAsync();
            // The parsed value is discarded; parsing only keeps a non-JSON body from being passed
            // on with a JSON content type.
            if (string.IsNullOrWhiteSpace(body) || TryParseJson(body) == null)
                return NotFound();

            // Pass through the manifest JSON 1:1 to the UI client.
            return Content(body, "application/json");
        }
        catch (TaskCanceledException ex)
        {
            _logger.LogDebug(ex, "[Version] Release check timed out for {LandingUrl}.", landingUrl);
            return NotFound();
        }
        catch (HttpRequestException ex)
        {
            _logger.LogDebug(ex, "[Version] Could not reach landing at {LandingUrl}.", landingUrl);
            return NotFound();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[Version] Unexpected release check failure.");
            return NotFound();
        }
    }

    /// <summary>
    /// Picks Cloud:ControlPlaneUrl first, then Cloud:BaseUrl, then a fixed default. Trimming
    /// whitespace and trailing slashes keeps the appended path from gaining a double slash, so a
    /// setting that ends in / still yields a single / before api.
    /// </summary>
    private string ResolveLandingUrl()
    {
        var controlPlaneUrl = _config["Cloud:ControlPlaneUrl"]?.Trim().TrimEnd('/');
        if (!string.IsNullOrWhiteSpace(controlPlaneUrl))
            return controlPlaneUrl!;

        var baseUrl = _config["Cloud:BaseUrl"]?.Trim().TrimEnd('/');
        if (!string.IsNullOrWhiteSpace(baseUrl))
            return baseUrl!;

        return "https://landing.example";
    }

    private JsonElement? TryParseJson(string body)
    {
        try
        {
            return JsonSerializer.Deserialize<JsonElement>(body);
        }
        catch (JsonException ex)
        {
            _logger.LogDebug(ex, "[Version] Response body is not valid JSON.");
            return null;
        }
    }
}
