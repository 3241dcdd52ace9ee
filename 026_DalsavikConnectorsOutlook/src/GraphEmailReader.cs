/*
 * Reads one page of messages from a single mailbox folder through Microsoft Graph and returns the
 * ones that pass local importance and keyword filters as DTOs. ReadAsync first calls
 * AcquireTokenAsync, which gets an app-only client-credentials token. It stores that token as the
 * default bearer header on one HttpClient, and both the GET and any mark-as-read PATCH calls reuse
 * it. The nested private classes mirror only the JSON fields this code reads.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalsavik.Connectors.Outlook;

/// <summary>Reads Outlook messages using Microsoft Graph API.</summary>
public static class GraphEmailReader
{
    /// <summary>
    /// Case-insensitive matching lets Graph's camelCase names such as receivedDateTime bind to the
    /// PascalCase properties below; access_token still needs an explicit name because of its
    /// underscore.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private sealed class TokenResponse
    {
        [JsonPropertyName("access_token")] public string? AccessToken { get; init; }
    }

    /// <summary>
    /// Graph returns the message list inside a top-level "value" array; a missing array leaves this
    /// null, which the loop treats as empty.
    /// </summary>
    private sealed class GraphMessagesEnvelope
    {
        public List<GraphMessage>? Value { get; init; }
    }

    private sealed class GraphMessage
    {
        public string? Id { get; init; }
        public string? Subject { get; init; }
        public GraphFrom? From { get; init; }
        public List<GraphRecipient>? ToRecipients { get; init; }
        public DateTimeOffset? ReceivedDateTime { get; init; }
        public string? Importance { get; init; }
        public bool? IsRead { get; init; }
        public GraphBody? Body { get; init; }
    }

    private sealed class GraphBody
    {
        public string? ContentType { get; init; }
        public string? Content { get; init; }
    }

    private sealed class GraphFrom
    {
        public GraphEmailAddress? EmailAddress { get; init; }
    }

    private sealed class GraphRecipient
    {
        public GraphEmailAddress? EmailAddress { get; init; }
    }

    private sealed class GraphEmailAddress
    {
        public string? Address { get; init; }
    }

    /// <summary>Reads messages from Graph endpoint with optional mark-as-read updates.</summary>
    public static async Task<EmailReadResult> ReadAsync(GraphConnectionOptions connection, EmailReadOptions options, CancellationToken cancellationToken)
    {
        // The token must be fetched and set as the default Authorization header before any Graph
        // request, because later requests carry no header of their own.
        using var http = new HttpClient();
        var token = await AcquireTokenAsync(http, connection, cancellationToken).ConfigureAwait(false);
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

        // A blank folder falls back to "inbox"; the value goes into the URL path and is copied
        // onto every returned DTO.
        var folder = string.IsNullOrWhiteSpace(options.Folder) ? "inbox" : options.Folder;
        var filters = new List<string>();
        if (options.UnreadOnly)
            filters.Add("isRead eq false");
        // Since is shifted to UTC and printed with a literal Z, so 14:30 at +02:00 becomes
        // 12:30:00Z.
        if (options.Since is not null)
            filters.Add($"receivedDateTime ge {options.Since.Value.UtcDateTime:yyyy-MM-ddTHH:mm:ssZ}");

        // Clauses are joined with " and " and escaped as one value; with no clauses the $filter
        // parameter is left out entirely.
        var filterQuery = filters.Count > 0
            ? "&$filter=" + Uri.EscapeDataString(string.Join(" and ", filters))
            : string.Empty;
        // MaxCount is clamped so 0 or negative asks for 1 and 200 asks for 50; only this one
        // newest-first page is read, so the later local filters can return fewer than top.
        var top = Math.Clamp(options.MaxCount, 1, 50);

        var url =
            $"{connection.GraphBaseUrl.TrimEnd('/')}/v1.0/users/{Uri.EscapeDataString(connection.MailboxUser)}/mailFolders/{Uri.EscapeDataString(folder)}/messages?$top={top}&$orderby=receivedDateTime desc{filterQuery}";
        using var response = await http.GetAsync(url, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var envelope = await JsonSerializer.DeserializeAsync<GraphMessagesEnvelope>(stream, JsonOptions, cancellationToken).ConfigureAwait(false);
        var keywords = EmailKeywordFilter.ParseKeywords(options.KeywordFilter);

        var matched = new List<EmailMessageDto>();
        foreach (var m in envelope?.Value ?? [])
        {
            if (!EmailPriorityHelper.MatchesGraphImportance(m.Importance, options.Priority))
                continue;
            // Content lands in exactly one of the two bodies, chosen by an exact, case-sensitive
            // ContentType check; any other type leaves both empty.
            var bodyText = m.Body?.ContentType == "text" ? m.Body.Content ?? string.Empty : string.Empty;
            var bodyHtml = m.Body?.ContentType == "html" ? m.Body.Content ?? string.Empty : string.Empty;

            if (!EmailKeywordFilter.Matches(m.Subject, bodyText + bodyHtml, keywords, options.MatchAllKeywords))
                continue;

            // Importance is compared case-insensitively: high ranks 3, low ranks 1, and normal,
            // null or anything else ranks 2.
            var priorityRank = m.Importance?.ToLowerInvariant() switch
            {
                "high" => 3,
                "low" => 1,
                _ => 2
            };

            matched.Add(new EmailMessageDto
            {
                Id = m.Id ?? string.Empty,
                Subject = m.Subject ?? string.Empty,
                From = m.From?.EmailAddress?.Address ?? string.Empty,
                To = string.Join(", ", m.ToRecipients?.Select(r => r.EmailAddress?.Address) ?? []),
                Date = m.ReceivedDateTime ?? DateTimeOffset.UtcNow,
                Priority = m.Importance ?? "Normal",
                PriorityRank = priorityRank,
                BodyText = bodyText,
                BodyHtml = bodyHtml,
                IsRead = m.IsRead ?? false,
                Folder = folder,
                Provider = "outlook"
            });

            // Only messages explicitly reported unread and having an id are patched; the DTO is
            // already added, so it still shows IsRead false.
            if (!options.MarkAsRead || m.Id is null || m.IsRead is not false)
                continue;
            // The patch addresses the message by id under the user, not under the folder, and the
            // id is not escaped.
            using var patch = new HttpRequestMessage(HttpMethod.Patch, $"{connection.GraphBaseUrl.TrimEnd('/')}/v1.0/users/{Uri.EscapeDataString(connection.MailboxUser)}/messages/{m.Id}");
            patch.Content = JsonContent.Create(new { isRead = true });
            await http.SendAsync(patch, cancellationToken).ConfigureAwait(false);
            // Continue even if individual patch calls fail.
        }

        // TotalMatched counts only messages that survived the local filters within the fetched
        // page.
        return new EmailReadResult { Emails = matched, TotalMatched = matched.Count };
    }

    /// <summary>
    /// Posts a client-credentials form to the tenant's token endpoint. It throws on a non-success
    /// status or when the response has no access_token.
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
