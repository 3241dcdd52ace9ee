/*
 * Sends prompts to Ollama's /api/generate endpoint without streaming and returns the "response"
 * field of the JSON reply. When OllamaAvailability already reports offline, the call goes straight
 * to the fallback provider without any HTTP request. A failed request marks that shared flag and
 * also uses the fallback, so later calls skip HTTP too.
 */
using System.Net.Http.Json;
using System.Text.Json;
using MemoryVault.Core.Abstractions;

namespace MemoryVault.Core.Implementations;

public sealed class OllamaModelProvider : IModelProvider
{
    private readonly HttpClient _http;
    private readonly IMemoryVaultConfig _config;
    private readonly IMemoryVaultLogger _logger;
    private readonly IModelProvider _fallback;

    public OllamaModelProvider(HttpClient http, IMemoryVaultConfig config, IMemoryVaultLogger logger, IModelProvider fallback)
    {
        _http = http;
        _config = config;
        _logger = logger;
        _fallback = fallback;
    }

    /// <summary>
    /// The single-prompt overload supplies a fixed system prompt.
    /// </summary>
    public Task<string> GenerateAsync(string prompt, CancellationToken cancellationToken = default)
        => GenerateAsync("You answer using only the supplied memory context. Cite source titles.", prompt, cancellationToken);

    public async Task<string> GenerateAsync(string systemPrompt, string userPrompt, CancellationToken cancellationToken = default)
    {
        if (OllamaAvailability.IsOffline)
        {
            return await _fallback.GenerateAsync(systemPrompt, userPrompt, cancellationToken).ConfigureAwait(false);
        }

        try
        {
            // The system prompt is sent twice, prepended to the prompt and in the system field.
            // The model name comes from ChatModel in the config.
            var request = new { model = _config.ChatModel, stream = false, prompt = systemPrompt + "\n\n" + userPrompt, system = systemPrompt };
            // Trimming a trailing slash from the base URL keeps exactly one slash before
            // api/generate.
            using var response = await _http.PostAsJsonAsync($"{_config.OllamaBaseUrl.TrimEnd('/')}/api/generate", request, cancellationToken)
                .ConfigureAwait(false);
            // A non-success status throws HttpRequestException, which the catch below handles.
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            if (doc.RootElement.TryGetProperty("response", out var responseElement))
            {
                // A JSON null in the response field yields an empty string.
                return responseElement.GetString() ?? string.Empty;
            }

            throw new JsonException("Ollama generate response missing 'response'.");
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or JsonException) && !cancellationToken.IsCancellationRequested)
        {
            // Only HTTP, timeout and JSON errors mark the service offline. Caller cancellation and
            // other exceptions propagate to the caller.
            OllamaAvailability.MarkOffline();
            _logger.Warn("Ollama chat unavailable (" + ex.Message + "); using extractive fallback.");
            return await _fallback.GenerateAsync(systemPrompt, userPrompt, cancellationToken).ConfigureAwait(false);
        }
    }
}
