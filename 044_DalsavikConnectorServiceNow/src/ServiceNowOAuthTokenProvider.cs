/*
 * Fetches and caches an OAuth access token for the configured instance, using the password grant.
 * While the cached token is more than a minute from expiry, it is returned without locking.
 * Otherwise one caller at a time rechecks the cache, posts the client and user credentials as a
 * form to the token endpoint, and stores the token with its expiry. Failed responses become typed
 * exceptions, chosen by status code.
 */
namespace Dalsavik.Connector.ServiceNow;

using Microsoft.Extensions.Options;

using System.Text.Json.Serialization;

using System;

using System.Collections.Generic;

using System.Net.Http;

using System.Text.Json;

using System.Threading;

using System.Threading.Tasks;

internal sealed class ServiceNowOAuthTokenProvider
{
    private readonly HttpClient _httpClient;
    private readonly ServiceNowOptions _options;
    /// <summary>
    /// This single-slot lock lets only one refresh run at a time, so concurrent callers holding an
    /// expired token do not each request a new one.
    /// </summary>
    private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

    private string? _accessToken;

    /// <summary>
    /// MinValue makes the expiry check fail until a token has been fetched.
    /// </summary>
    private DateTimeOffset _expiresAt = DateTimeOffset.MinValue;

    public ServiceNowOAuthTokenProvider(HttpClient httpClient, IOptions<ServiceNowOptions> options)
    {
        this._httpClient = httpClient;
        this._options = options.Value;
    }

    public async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        // A token counts as usable only until one minute before its recorded expiry. For example,
        // a token given 300 seconds is reused for about 240 seconds.
        if (!string.IsNullOrEmpty(this._accessToken) && DateTimeOffset.UtcNow < this._expiresAt.AddMinutes(-1))
        {
            return this._accessToken;
        }

        await this._lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The check runs again after the lock is taken, because another caller may have
            // refreshed the token while this one waited.
            if (!string.IsNullOrEmpty(this._accessToken) && DateTimeOffset.UtcNow < this._expiresAt.AddMinutes(-1))
            {
                return this._accessToken;
            }

            // The trailing slash is removed so the endpoint path is not built with a double slash.
            var instanceUrl = this._options.InstanceUrl.TrimEnd('/');
            var form = new Dictionary<string, string>
            {
                ["grant_type"] = "password",
                ["client_id"] = this._options.ClientId,
                ["client_secret"] = this._options.ClientSecret,
                ["username"] = this._options.Username,
                ["password"] = this._options.Password
            };

            using var content = new FormUrlEncodedContent(form);
            using var response = await this._httpClient
                .PostAsync($"{instanceUrl}/oauth_token.do", content, cancellationToken)
                .ConfigureAwait(false);

            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw MapException((int)response.StatusCode, "OAuth token request failed.", responseBody);
            }

            var payload = JsonSerializer.Deserialize(responseBody, ServiceNowJsonSerializerContext.Default.OAuthTokenResponse);
            if (string.IsNullOrWhiteSpace(payload?.AccessToken))
            {
                throw new ServiceNowApiException((int)response.StatusCode, "OAuth token response did not include access_token.", responseBody);
            }

            this._accessToken = payload.AccessToken;
            // Expiry is set at least 60 seconds ahead. With the one-minute margin, an expires_in
            // of 0 (raised to 60) gives a token that is fetched again on the next call. An
            // expires_in of 1800 is reused for about 29 minutes.
            this._expiresAt = DateTimeOffset.UtcNow.AddSeconds(Math.Max(60, payload.ExpiresIn));
            return this._accessToken;
        }
        finally
        {
            // Releasing the lock in finally means a failed fetch does not leave it held.
            // Cancellation during WaitAsync throws before the try, so nothing is released then.
            this._lock.Release();
        }
    }

    /// <summary>
    /// Statuses 401, 403, 404 and 429 get their own exception types, any status of 500 or above
    /// gets the server exception, and every other status gets the base type.
    /// </summary>
    private static ServiceNowApiException MapException(int statusCode, string message, string? body)
    {
        return statusCode switch
        {
            401 => new ServiceNowUnauthorizedException(statusCode, message, body),
            403 => new ServiceNowForbiddenException(statusCode, message, body),
            404 => new ServiceNowNotFoundException(statusCode, message, body),
            429 => new ServiceNowRateLimitException(statusCode, message, body),
            >= 500 => new ServiceNowServerException(statusCode, message, body),
            _ => new ServiceNowApiException(statusCode, message, body)
        };
    }
}

/// <summary>
/// Reply from the token endpoint. Only AccessToken and ExpiresIn are read in this code.
/// </summary>
public sealed record OAuthTokenResponse
{
    [JsonPropertyName("access_token")]
    public string? AccessToken { get; init; }

    [JsonPropertyName("refresh_token")]
    public string? RefreshToken { get; init; }

    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; init; }

    [JsonPropertyName("token_type")]
    public string? TokenType { get; init; }

    [JsonPropertyName("scope")]
    public string? Scope { get; init; }
}
