/*
 * Sends one message as the configured mailbox user through the Graph sendMail endpoint. SendAsync
 * gets an app-only client-credentials token through AcquireTokenAsync, sets it as the bearer
 * header, and posts an anonymous payload as JSON. ParseRecipients turns each raw To, Cc and Bcc
 * string into Graph recipient objects.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalsavik.Connectors.Outlook;

/// <summary>Sends Outlook messages using Microsoft Graph API.</summary>
public static class GraphEmailSender
{
    /// <summary>
    /// Used only to read the token response.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private sealed class TokenResponse
    {
        [JsonPropertyName("access_token")] public string? AccessToken { get; init; }
    }

    /// <summary>Sends a message through mail sendMail endpoint.</summary>
    public static async Task<EmailSendResult> SendAsync(GraphConnectionOptions connection, EmailSendOptions options, CancellationToken cancellationToken)
    {
        using var http = new HttpClient();
        var token = await AcquireTokenAsync(http, connection, cancellationToken).ConfigureAwait(false);
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

        // Property names are written in Graph's camelCase; any priority other than High or Low is
        // sent as normal.
        var payload = new
        {
            message = new
            {
                subject = options.Subject,
                importance = options.Priority switch
                {
                    EmailPriorityFilter.High => "high",
                    EmailPriorityFilter.Low => "low",
                    _ => "normal"
                },
                body = new
                {
                    contentType = string.IsNullOrWhiteSpace(options.BodyHtml) ? "Text" : "HTML",
                    content = string.IsNullOrWhiteSpace(options.BodyHtml) ? options.BodyText : options.BodyHtml
                },
                toRecipients = ParseRecipients(options.To),
                ccRecipients = ParseRecipients(options.Cc),
                bccRecipients = ParseRecipients(options.Bcc)
            },
            saveToSentItems = true
        };

        var url = $"{connection.GraphBaseUrl.TrimEnd('/')}/v1.0/users/{Uri.EscapeDataString(connection.MailboxUser)}/sendMail";
        using var response = await http.PostAsJsonAsync(url, payload, cancellationToken).ConfigureAwait(false);
        // A non-success status throws, so the success result below is only reached once Graph has
        // accepted the request.
        response.EnsureSuccessStatusCode();
        // The returned MessageId is a fresh random GUID in "N" form (32 hex digits, no hyphens),
        // not an id issued by Graph.
        return new EmailSendResult { Success = true, MessageId = Guid.NewGuid().ToString("N") };
    }

    private static object[] ParseRecipients(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return [];
        return raw
            .Split([',', ';'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(addr => (object)new { emailAddress = new { address = addr } })
            .ToArray();
    }

    /// <summary>
    /// Does the same client-credentials exchange as the reader and throws when no access_token
    /// comes back.
    /// </summary>
    private static async Task<string> AcquireTokenAsync(HttpClient http, GraphConnectionOptions connection, CancellationToken cancellationToken)
    {
        var form = new Dictionary<string, string?>
        {
            ["client_id"] = connection.ClientId,
            ["client_secret"] = connection.ClientSecret,
            ["scope"] = "https://graph.microsoft.com/.default",
            ["grant_type"] = "client_credentials"
        };

        using var response = await http.PostAsync(
            $"{connection.LoginBaseUrl.TrimEnd('/')}/{connection.TenantId}/oauth2/v2.0/token",
            new FormUrlEncodedContent(form!),
            cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var token = await JsonSerializer.DeserializeAsync<TokenResponse>(stream, JsonOptions, cancellationToken).ConfigureAwait(false);
        return token?.AccessToken ?? throw new InvalidOperationException("Failed to acquire Microsoft Graph token.");
    }
}
