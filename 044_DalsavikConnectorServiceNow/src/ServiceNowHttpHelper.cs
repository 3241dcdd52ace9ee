/*
 * Holds the steps shared by the ServiceNow executors. It merges device configuration with node
 * settings into validated options, builds an OAuth-backed HTTP client, and reads node settings
 * with fallbacks. It also turns exceptions into step outcomes. A typical call order is GetSetting,
 * then BuildOptions, then CreateClient, with FailApi or FailUnexpected in the catch blocks. A
 * response extension raises status-specific ServiceNowApiException subtypes that FailApi later
 * handles.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.ServiceNow;

/// <summary>Shared logic for ServiceNow capability executors.</summary>
internal static class ServiceNowHttpHelper
{
    public static ServiceNowOptions BuildOptions(NodeInstance node, DeviceInstance device)
    {
        // Keys compare case-insensitively and node settings are written last, so they win. For
        // example, device "instanceUrl" = A and node "InstanceURL" = B gives B.
        var merged = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in device.Configuration)
            merged[kv.Key] = kv.Value;
        foreach (var kv in node.Settings)
            merged[kv.Key] = kv.Value;

        var options = FromSettings(merged);
        // Validate throws InvalidOperationException, which the executors' general catch passes to
        // FailUnexpected, so the user sees the validation message itself.
        Validate(options);
        return options;
    }

    public static ServiceNowClient CreateClient(ServiceNowOptions options)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(options.InstanceUrl);
        var instanceUri = new Uri(options.InstanceUrl.TrimEnd('/') + "/");

        // The token client and the API client both sit on SharedHttpHandler.Instance.
        // disposeHandler: false keeps the shared handler alive when either client is disposed.
        // Token requests time out after 30 seconds and API calls after 60.
        var tokenHttp = new HttpClient(SharedHttpHandler.Instance, disposeHandler: false)
        {
            BaseAddress = instanceUri,
            Timeout = TimeSpan.FromSeconds(30)
        };
        var tokenProvider = new ServiceNowOAuthTokenProvider(
            tokenHttp,
            Microsoft.Extensions.Options.Options.Create(options));

        // The bearer handler obtains tokens from the provider, which uses its own client on the
        // same shared handler, then forwards API requests through the shared handler.
        var bearerHandler = new ServiceNowBearerHandler(tokenProvider)
        {
            InnerHandler = SharedHttpHandler.Instance
        };

        var http = new HttpClient(bearerHandler, disposeHandler: false)
        {
            BaseAddress = instanceUri,
            Timeout = TimeSpan.FromSeconds(60)
        };
        http.DefaultRequestHeaders.Accept.ParseAdd("application/json");

        return new ServiceNowClient(http, Microsoft.Extensions.Options.Options.Create(options));
    }

    /// <summary>
    /// Reads only node settings, not device configuration. A missing or null value falls back to
    /// fallback, then to an empty string. A present empty string is returned as is, without the
    /// fallback.
    /// </summary>
    public static string GetSetting(NodeInstance node, string key, string? fallback = null)
        => node.Settings.GetValueOrDefault(key)?.ToString() ?? fallback ?? string.Empty;

    public static StepOutcome Fail(NodeInstance node, string message)
        => StepOutcome.Fail(node.NodeId, node.NodeType, node.Label, message);

    public static StepOutcome FailApi(CapabilityExecutor executor, NodeInstance node, ServiceNowApiException ex)
    {
        // The integer status from the exception is cast to HttpStatusCode to choose a user-facing
        // message. The raw response body goes to the Warning log.
        var userMessage = ExecutorOutcomeHelper.HttpUserMessage(
            (System.Net.HttpStatusCode)ex.StatusCode,
            "complete the ServiceNow request");

        return ExecutorOutcomeHelper.FailUser(
            executor.Logger,
            executor.ConnectorId,
            executor.CapabilityId,
            node,
            userMessage,
            ex,
            LogLevel.Warning,
            ex.ResponseBody);
    }

    public static StepOutcome FailUnexpected(CapabilityExecutor executor, NodeInstance node, Exception ex)
    {
        // These two types carry readable configuration errors, such as a missing instanceUrl or a
        // malformed URI, so their message is shown as is. Any other exception gets a generic hint
        // about the URL and credentials.
        if (ex is InvalidOperationException or FormatException)
            return Fail(node, ex.Message);

        return ExecutorOutcomeHelper.FailUser(
            executor.Logger,
            executor.ConnectorId,
            executor.CapabilityId,
            node,
            "Unable to complete the ServiceNow request. Please check your instance URL and credentials.",
            ex,
            LogLevel.Warning);
    }

    public static StepOutcome DryRun(NodeInstance node, object payload)
        => StepOutcome.Ok(node.NodeId, node.NodeType, node.Label, payload);

    private static ServiceNowOptions FromSettings(IReadOnlyDictionary<string, object> settings)
        => new()
        {
            InstanceUrl = Get(settings, "instanceUrl"),
            ClientId = Get(settings, "clientId"),
            ClientSecret = Get(settings, "clientSecret"),
            Username = Get(settings, "username"),
            Password = Get(settings, "password")
        };

    private static void Validate(ServiceNowOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.InstanceUrl))
            throw new InvalidOperationException("instanceUrl is required.");
        if (string.IsNullOrWhiteSpace(options.ClientId) ||
            string.IsNullOrWhiteSpace(options.ClientSecret) ||
            string.IsNullOrWhiteSpace(options.Username) ||
            string.IsNullOrWhiteSpace(options.Password))
        {
            throw new InvalidOperationException(
                "OAuth credentials (clientId, clientSecret, username, password) are required.");
        }
    }

    private static string Get(IReadOnlyDictionary<string, object> settings, string key)
        => settings.GetValueOrDefault(key)?.ToString() ?? string.Empty;
}

internal static class ServiceNowHttpResponseExtensions
{
    public static async Task EnsureServiceNowSuccessAsync(
        this HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
            return;

        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        var statusCode = (int)response.StatusCode;
        var baseMessage = $"ServiceNow API call failed with HTTP {statusCode} ({response.StatusCode}).";

        // Statuses 401, 403, 404 and 429 get their own subtypes, and 500 and above become
        // ServiceNowServerException. Every other status, including 402, becomes a plain
        // ServiceNowApiException. For example, 503 maps to the server type and 400 to the plain
        // type. The body is read before throwing so callers can log it.
        ServiceNowApiException ex = statusCode switch
        {
            402 => new ServiceNowApiException(statusCode, baseMessage, body),
            _ => statusCode switch
            {
                401 => new ServiceNowUnauthorizedException(statusCode, baseMessage, body),
                403 => new ServiceNowForbiddenException(statusCode, baseMessage, body),
                404 => new ServiceNowNotFoundException(statusCode, baseMessage, body),
                429 => new ServiceNowRateLimitException(statusCode, baseMessage, body),
                >= 500 =>
                    new ServiceNowServerException(statusCode, baseMessage, body),
                _ => new ServiceNowApiException(statusCode, baseMessage, body)
            }
        };

        throw ex;
    }
}
